// Stand-in for nopCommerce's Nop.Services.ScheduleTasks: schedule tasks kept in memory, and the runner that executes one.
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain;
using Nop.Core.Domain.ScheduleTasks;
using Nop.Services.Logging;

namespace Nop.Services.ScheduleTasks;

public interface IScheduleTask
{
    Task ExecuteAsync();
}

public interface IScheduleTaskService
{
    Task<ScheduleTask> GetTaskByTypeAsync(string type);
    Task InsertTaskAsync(ScheduleTask task);
    Task DeleteTaskAsync(ScheduleTask task);
    Task UpdateTaskAsync(ScheduleTask task);
    Task<IList<ScheduleTask>> GetAllTasksAsync(bool showHidden = false);
}

public class ScheduleTaskService(ShopData shopData) : IScheduleTaskService
{
    public Task<ScheduleTask> GetTaskByTypeAsync(string type) => Task.FromResult(shopData.All<ScheduleTask>().FirstOrDefault(t => t.Type == type));

    public Task InsertTaskAsync(ScheduleTask task)
    {
        shopData.Insert(task);
        return Task.CompletedTask;
    }

    public Task DeleteTaskAsync(ScheduleTask task)
    {
        shopData.Delete(task);
        return Task.CompletedTask;
    }

    public Task UpdateTaskAsync(ScheduleTask task)
    {
        shopData.Update(task);
        return Task.CompletedTask;
    }

    public Task<IList<ScheduleTask>> GetAllTasksAsync(bool showHidden = false) =>
        Task.FromResult<IList<ScheduleTask>>(shopData.All<ScheduleTask>().Where(t => showHidden || t.Enabled).ToList());
}

public interface IScheduleTaskRunner
{
    /// <summary>Creates the task's Type (assembly-qualified name) with its services, runs it, and records start, end and success.</summary>
    Task ExecuteAsync(ScheduleTask scheduleTask);
}

public class ScheduleTaskRunner(IServiceProvider serviceProvider, IScheduleTaskService scheduleTaskService, ILogger logger) : IScheduleTaskRunner
{
    public async Task ExecuteAsync(ScheduleTask scheduleTask)
    {
        // A disabled task runs too, unlike nopCommerce's runner, which skips a disabled task
        // unless the run is forced.
        scheduleTask.LastStartUtc = DateTime.UtcNow;
        try
        {
            var type = Type.GetType(scheduleTask.Type, true);
            await ((IScheduleTask)ActivatorUtilities.GetServiceOrCreateInstance(serviceProvider, type!)).ExecuteAsync();
            scheduleTask.LastSuccessUtc = DateTime.UtcNow;
        }
        catch (Exception exception)
        {
            if (scheduleTask.StopOnError)
                scheduleTask.Enabled = false;
            await logger.ErrorAsync($"Error while running the '{scheduleTask.Name}' schedule task. {exception.Message}", exception);
        }
        scheduleTask.LastEndUtc = DateTime.UtcNow;
        await scheduleTaskService.UpdateTaskAsync(scheduleTask);
    }
}
