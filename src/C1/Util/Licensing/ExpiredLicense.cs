using System;
using System.Security.Cryptography;

#pragma warning disable 1591 // documentation

namespace C1.Util.Licensing
{
    internal sealed class ExpiredLicense<T> : IProductCatalog<T> where T : LicensedProduct, new()
    {
        private IProductCatalog<T> inner;

        public ExpiredLicense(IProductCatalog<T> inner)
        {
            this.inner = inner;
        }

        public T Product { get { return inner.Product; } }
        public Tier Status { get { return Tier.Three; } }
        public string Message { get { return "Product License, Expired"; } }
        public bool IsTrial { get { return false; } }
        public string Customer { get { return inner.Customer; } }
        public string Company { get { return inner.Company; } }
        public string Reference { get { return inner.Reference; } }
        public string Name { get { return inner.Name; } }

        public string Code { get { return inner.Code; } }
        public bool IsActive { get { return inner.IsActive; } }
        public bool IsEnabled { get { return inner.IsEnabled; } set { inner.IsEnabled = value; } }
        public bool IsReadOnly { get { return false; } }

        public DateTime BaseDate { get { return inner.BaseDate; } }

        public int DaysLeft()
        {
            return inner.DaysLeft();
        }

        public void GetStatus(out Tier status, out string message)
        {
            this.inner.GetStatus(out status, out message);

            status = Status;
            message = Message;
        }
    }

    internal sealed class NoLicense<T> : IProductCatalog<T> where T : LicensedProduct, new()
    {
        private T product;
        private bool isRunTime;

        public NoLicense(T product, bool isRunTime = false)
        {
            this.product = product;
            this.isRunTime = isRunTime;
        }

        public T Product { get { return product; } }
        public Tier Status { get { return Tier.Zero; } }
        public string Message { get { return "No License"; } }
        public bool IsTrial { get { return false; } }
        public string Customer { get { return null; } }
        public string Company { get { return null; } }
        public string Reference { get { return null; } }
        public string Name { get { return null; } }

        public string Code { get { return null; } }
        public bool IsActive { get { return false; } }
        public bool IsEnabled { get { return true; } set { } }
        public bool IsReadOnly { get { return false; } }

        public DateTime BaseDate { get { return DateTime.MinValue; } }

        public int DaysLeft()
        {
            return 0;
        }

        public void GetStatus(out Tier status, out string message)
        {
            status = Status;
            message = Message;
        }
    }

    internal sealed class TrialLicense<T> : IProductCatalog<T> where T : LicensedProduct, new()
    {
        private T product;
        private bool isRunTime;

        public TrialLicense(T product)
        {
            this.product = product;
        }

        public T Product { get { return product; } }
        public Tier Status { get { return Tier.Four; } }
        public string Message { get { return "Trial License, Activated (30 days left)"; } }
        public bool IsTrial { get { return true; } }
        public string Customer { get { return null; } }
        public string Company { get { return null; } }
        public string Reference { get { return null; } }
        public string Name { get { return null; } }

        public string Code { get { return null; } }
        public bool IsActive { get { return false; } }
        public bool IsEnabled { get { return true; } set { } }
        public bool IsReadOnly { get { return false; } }

        public DateTime BaseDate { get { return DateTime.MinValue; } }

        public int DaysLeft()
        {
            return 30;
        }

        public void GetStatus(out Tier status, out string message)
        {
            status = Status;
            message = Message;
        }
    }
}

#pragma warning restore 1591 // documentation
