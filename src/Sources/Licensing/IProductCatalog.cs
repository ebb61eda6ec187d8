internal interface IProductCatalog<out TProduct> where TProduct : LicensedProduct, new()
{
    TProduct Product { get; }
    string Name { get; }
    string Code { get; }
    bool IsActive { get; }
    bool IsEnabled { get; set; }
    bool IsReadOnly { get; }
    System.DateTime BaseDate { get; }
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
