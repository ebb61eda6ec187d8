using System;
using System.Runtime.CompilerServices;
#pragma warning disable 1591
namespace C1.Util.Licensing
{
    internal abstract class LicensedProduct
    {
        public abstract Guid ProductId
        {
            get;
        }

        public abstract string ProductName
        {
            get;
        }

        public abstract Version Version
        {
            get;
        }

        public virtual bool IsPreview
        {
            get { return false; }
        }

        public override bool Equals(object obj)
        {
            LicensedProduct other = obj as LicensedProduct;

            return other != null && this.ProductId == other.ProductId;
        }

        public override int GetHashCode()
        {
            return this.ProductId.GetHashCode();
        }
    }
}

#pragma warning restore 1591
