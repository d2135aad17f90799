// Stand-in for nopCommerce's Nop.Services.Events: events handed to every registered consumer.
using Microsoft.Extensions.DependencyInjection;
using Nop.Services.Logging;

namespace Nop.Services.Events;

public interface IConsumer<T>
{
    Task HandleEventAsync(T eventMessage);
}

public interface IEventPublisher
{
    Task PublishAsync<TEvent>(TEvent @event);
}

public class EventPublisher(IServiceProvider serviceProvider, ILogger logger) : IEventPublisher
{
    public async Task PublishAsync<TEvent>(TEvent @event)
    {
        foreach (var consumer in serviceProvider.GetServices<IConsumer<TEvent>>())
        {
            try
            {
                await consumer.HandleEventAsync(@event);
            }
            catch (Exception exception)
            {
                await logger.ErrorAsync(exception.Message, exception);
            }
        }
    }
}
