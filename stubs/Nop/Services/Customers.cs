// Stand-in for nopCommerce's Nop.Services.Customers: customers and their billing and shipping addresses.
using Nop.Core.Domain;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;

namespace Nop.Services.Customers;

public interface ICustomerService
{
    Task<Customer> GetCustomerByIdAsync(int customerId);
    Task<Customer> GetCustomerByGuidAsync(Guid customerGuid);
    Task<Address> GetCustomerBillingAddressAsync(Customer customer);
    Task<Address> GetCustomerShippingAddressAsync(Customer customer);
}

public class CustomerService(ShopData shopData) : ICustomerService
{
    public Task<Customer> GetCustomerByIdAsync(int customerId) => Task.FromResult(shopData.GetById<Customer>(customerId));

    public Task<Customer> GetCustomerByGuidAsync(Guid customerGuid) =>
        Task.FromResult(shopData.All<Customer>().FirstOrDefault(c => c.CustomerGuid == customerGuid));

    /// <summary>
    /// A null customer throws NullReferenceException here; nopCommerce throws
    /// ArgumentNullException.
    /// </summary>
    public Task<Address> GetCustomerBillingAddressAsync(Customer customer) => Task.FromResult(shopData.GetById<Address>(customer.BillingAddressId));

    public Task<Address> GetCustomerShippingAddressAsync(Customer customer) => Task.FromResult(shopData.GetById<Address>(customer.ShippingAddressId));
}
