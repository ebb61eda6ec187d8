using System;
using System.Reflection;
namespace C1.Util.Licensing
{
    /// <summary>
    /// 기본 Product 입니다.
    /// </summary>
    internal class DefaultProduct : LicensedProduct
    {
        public override System.Guid ProductId { get { return System.Guid.Empty; } }
        public override string ProductName { get { return string.Empty; } }
        public override Version Version { get { return Assembly.GetExecutingAssembly().GetName().Version; } }

        public virtual string ProductCodes { get { return null; } }
    }

    /// <summary>
    /// VelteNor Studio for WPF Edition 용 Product 입니다.
    /// </summary>
    internal class WpfProduct : DefaultProduct
    {
        public override System.Guid ProductId { get { return new Guid("4327EAF8-AA02-40A6-B9F6-3D007C039055"); } }
        public override string ProductName { get { return "VelteNor WPF Edition JP"; } }

        public override string ProductCodes { get { return "S6"; } }
    }

    /// <summary>
    /// VelteNor Studio for WinForms Edition 용 Product 입니다.
    /// </summary>
    internal class WinFormsProduct : DefaultProduct
    {
        public override System.Guid ProductId { get { return new Guid("1E2DD705-CD7C-42CE-8098-C4717DF794B1"); } }
        public override string ProductName { get { return "VelteNor WinForms Edition JP"; } }

        public override string ProductCodes { get { return "S8"; } }
    }

    /// <summary>
    /// VelteNor Studio Enterprise 용 Product 입니다.
    /// </summary>
    internal class StudioEnterpriseProduct : DefaultProduct
    {
        public override System.Guid ProductId { get { return new Guid("154B86E3-6B5B-4B2E-ACDC-91D24D249879"); } }
        public override string ProductName { get { return "VelteNor Studio Enterprise JP"; } }

        public override string ProductCodes { get { return "SE,SU"; } }
    }

    /// <summary>
    /// VelteNor Studio for Xamarin.iOS Edition 용 Product 입니다.
    /// </summary>
    internal class XamariniOSProduct : DefaultProduct
    {
        public override System.Guid ProductId { get { return new Guid("C617BC79-C041-4111-B472-AD2C5A5AD5F2"); } }
        public override string ProductName { get { return "VelteNor Xamarin.iOS Edition JP"; } }

        public override string ProductCodes { get { return "XI"; } }
    }

    /// <summary>
    /// VelteNor Studio for Xamarin.Android Edition 용 Product 입니다.
    /// </summary>
    internal class XamarinAndroidProduct : DefaultProduct
    {
        public override System.Guid ProductId { get { return new Guid("326784EA-3999-4598-9A3A-BD36CA1142FE"); } }
        public override string ProductName { get { return "VelteNor Xamarin.Android Edition JP"; } }

        public override string ProductCodes { get { return "XA"; } }
    }

    /// <summary>
    /// VelteNor Studio for Xamarin Edition 용 Product 입니다.
    /// </summary>
    internal class StudioForXamarinProduct : DefaultProduct
    {
        public override System.Guid ProductId { get { return new Guid("EB58417C-27BB-4F62-ACFA-4D36582D2D0C"); } }
        public override string ProductName { get { return "VelteNor Studio for Xamarin JP"; } }

        public override string ProductCodes { get { return "XE"; } }
    }

    /// <summary>
    /// VelteNor Studio for Blazor Edition 용 Product 입니다.
    /// </summary>
    internal class BlazorProduct : DefaultProduct
    {
        public override System.Guid ProductId { get { return new Guid("24D9C311-5D6C-4BA1-81E7-7F86B9495596"); } }
        public override string ProductName { get { return "VelteNor Blazor Edition JP"; } }

        public override string ProductCodes { get { return "BZ"; } }
    }

    /// <summary>
    /// VelteNor Studio for UWP Edition 용 Product 입니다.
    /// </summary>
    internal class UwpProduct : DefaultProduct
    {
        public override System.Guid ProductId { get { return new Guid("EAAD5427-BBD9-4D82-801F-6F37FB4AF9FE"); } }
        public override string ProductName { get { return "VelteNor UWP Edition JP"; } }

        public override string ProductCodes { get { return "AJ"; } }
    }

    /// <summary>
    /// VelteNor Studio for ASP.NET MVC Edition 용 Product 입니다.
    /// </summary>
    internal class AspNetMvcProduct : DefaultProduct
    {
        public override System.Guid ProductId { get { return new Guid("B78FAC6C-CC85-4A78-A08F-FF3556EDFA97"); } }
        public override string ProductName { get { return "VelteNor ASP.NET MVC Edition JP"; } }

        public override string ProductCodes { get { return "AH"; } }
    }

    /// <summary>
    /// VelteNor Studio for WinUI Edition 용 Product 입니다.
    /// </summary>
    internal class WinUiProduct : DefaultProduct
    {
        public override System.Guid ProductId { get { return new Guid("7f8926f2-7304-4284-8fe2-b0c0874bdd6b"); } }
        public override string ProductName { get { return "VelteNor WinUI Edition JP"; } }

        public override string ProductCodes { get { return "WU"; } }
    }

    /// <summary>
    /// VelteNor Studio for Data Services Edition 용 Product 입니다.
    /// </summary>
    internal class DataServicesProduct : DefaultProduct
    {
        public override System.Guid ProductId { get { return new Guid("a6ccfcc4-6dc5-4584-b5ee-51e5b7a76bb3"); } }
        public override string ProductName { get { return "VelteNor Data Services Edition JP"; } }

        public override string ProductCodes { get { return "DS"; } }
    }

    /// <summary>
    /// VelteNor Studio for ASP.NET Web Forms Edition 용 Product 입니다.
    /// </summary>
    internal class AspNetWebFormsProduct : DefaultProduct
    {
        public override System.Guid ProductId { get { return new Guid("b874b8f2-1dae-4095-9c10-a4494c370216"); } }
        public override string ProductName { get { return "VelteNor ASP.NET Web Forms Edition JP"; } }

        public override string ProductCodes { get { return "S9,AW"; } }
    }
}
