/*
 * Customers through CustomerService, and the rules it rests on: the free limit of five customers
 * and the write lock after the data was changed outside the program.
 */
using PelneVel.Desktop.Models;
using PelneVel.Desktop.Services;

namespace PelneVel.Desktop.Tests;

public sealed class CustomerTests : LedgerTest
{
    [Fact]
    public void CustomersAreAddedEditedSearchedAndDeleted()
    {
        var ali = AddCustomer("  Ali Veli ", "0555 111 22 33");
        AddCustomer("Ayşe Kaya", "0532 000 00 00");

        var stored = Customers.GetAll().Single(x => x.Id == ali);
        Assert.Equal("Ali Veli", stored.FullName);
        stored.CompanyName = "Veli Yapı";
        Customers.Update(stored);

        // The search matches the company name regardless of case ("yapı" against "Veli Yapı") and
        // a fragment of the phone number with its spaces ("111 22").
        Assert.Equal(ali, Assert.Single(Customers.GetAll("yapı")).Id);
        Assert.Equal(ali, Assert.Single(Customers.GetAll("111 22")).Id);
        Assert.Equal(2, Customers.Count());

        Customers.Delete(ali);
        Assert.Equal("Ayşe Kaya", Assert.Single(Customers.GetAll()).FullName);
        // A name that is only spaces counts as empty and is refused.
        Assert.Throws<InvalidOperationException>(() => Customers.Add(new Customer { FullName = " " }));
    }

    [Fact]
    public void SixthCustomerIsRefusedWhileUnlicensed()
    {
        // Five customers fill the free limit, so a sixth is refused with the limit message while
        // no licence is held.
        for (var i = 1; i <= 5; i++) AddCustomer("Müşteri " + i);

        Assert.False(LicenseService.CanAddCustomer(Customers.Count()));
        var error = Assert.Throws<InvalidOperationException>(() => AddCustomer("Müşteri 6"));
        Assert.Equal("Ücretsiz sürümde en fazla 5 müşteri ekleyebilirsiniz.", error.Message);

        // Deleting one customer frees a slot, so the sixth is accepted and the count is back at
        // five.
        Customers.Delete(Customers.GetAll().First().Id);
        AddCustomer("Müşteri 6");
        Assert.Equal(5, Customers.Count());
    }

    [Fact]
    public void CustomerRowChangedOutsideLocksWrites()
    {
        var id = AddCustomer("Ali Veli");
        // The row is changed with plain SQL, outside CustomerService; the next write through the
        // services is expected to notice, set IntegrityCompromised and refuse every later write,
        // even adds and deletes.
        Execute($"UPDATE customers SET full_name='Başka Biri' WHERE id={id}");

        Assert.Throws<InvalidOperationException>(() => Finance.AddDebt(id, 100m, DateTime.Today, "borç"));
        Assert.True(LicenseService.IntegrityCompromised);
        Assert.Throws<InvalidOperationException>(() => AddCustomer("Yeni"));
        Assert.Throws<InvalidOperationException>(() => Customers.Delete(id));
    }

    [Fact]
    public void SixCustomersFoundAtFirstStartLockWritesWhileUnlicensed()
    {
        // With the integrity records and their initialization flag removed and six customers
        // inserted directly, the startup below meets them as on a first start; while unlicensed,
        // six is over the free limit of five, so writes are expected to lock and the count found
        // to be reported.
        Execute("DELETE FROM customer_integrity; DELETE FROM app_meta WHERE key='customer_integrity_initialized';");
        for (var i = 1; i <= 6; i++)
            Execute($"INSERT INTO customers(full_name, created_at, updated_at) VALUES('Müşteri {i}', '2025-01-01T00:00:00.0000000', '2025-01-01T00:00:00.0000000')");

        Start();

        Assert.True(LicenseService.IntegrityCompromised);
        Assert.Equal(6, LicenseService.DetectedCustomerCount);
        var customer = Customers.GetAll().First();
        Assert.Throws<InvalidOperationException>(() => Customers.Update(customer));
    }
}
