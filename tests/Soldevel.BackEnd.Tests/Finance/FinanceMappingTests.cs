/*
 * Checks the finance mapping extensions against the program's single AutoMapper configuration. One
 * test uses reflection to find every source and destination type pair the extensions use, and
 * fails with a list of any pair that has no type map. The other maps a transfer payment bill to
 * its list item and checks that the customer name and the total are carried over.
 */
using System.Reflection;
using AutoMapper.Internal;
using Lada.Framework.Data.Domains.Crm;
using Lada.Framework.Data.Domains.Finance;
using Soldevel.BackEnd.Infrastructures.DTO;
using Soldevel.BackEnd.Infrastructures.DTO.Profiles;

namespace Soldevel.BackEnd.Tests.Finance;

/// <summary>
/// The finance ToItem/ToModel/ToEntity extensions map through the program's one AutoMapper
/// configuration; a pair no profile maps throws only when the extension is first called.
/// </summary>
public class FinanceMappingTests
{
    [Fact]
    public void Every_pair_the_finance_mapping_extensions_use_has_a_map()
    {
        // Init builds the shared configuration that MappingExtensions.MapperConfiguration then
        // returns, so it has to run before that property is read.
        AutoMapperConfig.Init();
        var configuration = MappingExtensions.MapperConfiguration;

        // Every public static method with one parameter and a return value counts as a mapping:
        // its parameter type is the source and its return type the destination. Distinct keeps one
        // entry when several overloads share a pair.
        var missing = typeof(FinanceMappingExtensions)
            .GetMethods(BindingFlags.Public | BindingFlags.Static)
            .Where(m => m.GetParameters().Length == 1 && m.ReturnType != typeof(void))
            .Select(m => (Source: m.GetParameters()[0].ParameterType, Destination: m.ReturnType))
            .Distinct()
            .Where(pair => configuration.Internal().FindTypeMapFor(pair.Source, pair.Destination) == null)
            .Select(pair => $"{pair.Source.Name} -> {pair.Destination.Name}")
            .ToList();

        Assert.True(missing.Count == 0, string.Join("; ", missing));
    }

    [Fact]
    public void A_transfer_payment_bill_item_carries_its_customer_full_name()
    {
        var bill = new TransferPaymentBill
        {
            Id = 7, Code = "TPB250731001", CustomerId = 3, TotalAmount = 150000,
            Customer = new Customer { Id = 3, FullName = "Nguyễn Văn A" }
        };

        var item = bill.ToItem();

        Assert.Equal("Nguyễn Văn A", item.CustomerName);
        Assert.Equal(150000, item.TotalAmount);
    }
}
