/*
 * Declares a read-mostly view of one licensed product's state: status as a Tier with a message,
 * plus trial, date and owner details; only IsEnabled can be set.
 */
using C1.Util.Licensing;

internal interface IProductCatalog<out TProduct> where TProduct : LicensedProduct, new()
{
    TProduct Product { get; }
    string Name { get; }
    string Code { get; }
    bool IsActive { get; }
    bool IsEnabled { get; set; }
    bool IsReadOnly { get; }
    System.DateTime BaseDate { get; }
    Tier Status { get; }
    string Message { get; }
    bool IsTrial { get; }
    string Customer { get; }
    string Company { get; }
    string Reference { get; }
    int DaysLeft();
    void GetStatus(out Tier status, out string message);
}

internal enum Tier
{
    Zero = 0,
    One = 1,
    Two = 2,
    Three = 3,
    Four = 4,
    Five = 5,
}
