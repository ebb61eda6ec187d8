using System;
using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

#pragma warning disable 1591
namespace C1.Util.Licensing
{
    internal class LicenseBase<T> : IProductCatalog<T> where T : LicensedProduct, new()
    {
        #region inner class

        private class LicenseData
        {
            public Guid ProductId;
            public string Licensee;
            public string MachineId;
            public bool IsOpenEnded;
            public int IssueDay;
            public bool IsTrial;
            public int ExpiryDay;
            public int TrialExpiryDay;
            public string Customer;
            public string Company;
            public string Reference;
        }
        #endregion inner class

        #region ** IProductCatalog contract

        public Tier Status
        {
            get
            {
                Tier status;
                string message;
                GetStatus(out status, out message);

                return status;
            }
        }
        public string Message
        {
            get
            {
                Tier status;
                string message;
                GetStatus(out status, out message);

                return message;
            }
        }
        public bool IsTrial
        {
            get { return this.Data.IsTrial; }
        }
        public string Customer
        {
            get
            {
                return (this.Data != null) ? this.Data.Customer : string.Empty;
            }
        }
        public string Company
        {
            get
            {
                return (this.Data != null) ? this.Data.Company : string.Empty;
            }
        }

        public string Reference
        {
            get
            {
                return (this.Data != null) ? this.Data.Reference : string.Empty;
            }
        }
        public string Name
        {
            get
            {
                return (this.Data != null) ? this.Data.Licensee : string.Empty;
            }
        }

        private bool isEnabled;

        public bool IsEnabled
        {
            get { return isEnabled; }
            set { isEnabled = value; }
        }

        public string Code
        {
            get
            {
                return
                    (this.Data == null) ? string.Empty :
                    this.Data.IsOpenEnded ? Environment.MachineName : this.Data.MachineId;
            }
        }
        #endregion ** IProductCatalog contract

        public LicenseBase(string nativeData, bool isActive, DateTime baseDate)
        {
            this.nativeData = nativeData;
            this.IsActive = isActive;
            this.BaseDate = baseDate;
        }

        private string nativeData;
        public string NativeData
        {
            get { return this.nativeData; }
            private set { this.nativeData = value; }
        }

        private bool isActive;
        public bool IsActive
        {
            get { return this.isActive; }
            private set { this.isActive = value; }
        }

        public bool IsReadOnly { get { return this.Status == Tier.Two; } }

        private DateTime baseDate;
        public DateTime BaseDate
        {
            get { return this.baseDate; }
            private set { this.baseDate = value; }
        }

        private LicenseData Data
        {
            get
            {
                LicenseData data = ParseNativeData(this.NativeData);
                if (data == null)
                {
                    return null;
                }
                if (data.ProductId != this.Product.ProductId)
                {
                    return null;
                }

                return data;
            }
        }

        public T Product
        {
            get
            {
                return new T();
            }
        }

        private static LicenseData ParseNativeData(string nativeData)
        {
            if (string.IsNullOrEmpty(nativeData))
            {
                return null;
            }

            string[] parts = nativeData.Split(new char[] { ';' });
            if (parts.Length != 2)
            {
                return null;
            }

            if (!LicenseCrypto.VerifySignature(parts[0], parts[1]))
            {
                return null;
            }

            try
            {
                return ParseFields(parts[0]);
            }
            catch
            {
                return null;
            }
        }

        private static LicenseData ParseFields(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return null;
            }

            string[] fields = text.Split(',');
            if (fields.Length != 11)
            {
                return null;
            }

            return new LicenseData
            {
                ProductId = Guid.Parse(DecodeField(fields[0])),
                Licensee = DecodeField(fields[1]),
                MachineId = DecodeField(fields[2]),
                IsOpenEnded = bool.Parse(DecodeField(fields[3])),
                IssueDay = int.Parse(DecodeField(fields[4]), CultureInfo.InvariantCulture),
                IsTrial = bool.Parse(DecodeField(fields[5])),
                ExpiryDay = int.Parse(DecodeField(fields[6]), CultureInfo.InvariantCulture),
                TrialExpiryDay = int.Parse(DecodeField(fields[7]), CultureInfo.InvariantCulture),
                Customer = DecodeField(fields[8]),
                Company = DecodeField(fields[9]),
                Reference = DecodeField(fields[10])
            };
        }

        private static string DecodeField(string field)
        {
            if (string.IsNullOrEmpty(field))
            {
                return string.Empty;
            }
            return Encoding.UTF8.GetString(LicenseCrypto.DecodeBase64(field));
        }

        private static int ComputeDaysLeft(DateTime date, int day)
        {
            if (day == 0)
            {
                return int.MaxValue;
            }
            if (date > DateTime.Today.AddDays(1))
            {
                return -1;
            }

            if (day > 0)
            {
                // Expires at the given day
                return (DayToDate(day) - DateTime.Today).Days;
            }

            return ((date + TimeSpan.FromDays(-day) - DateTime.Today).Days);
        }

        private static DateTime DayToDate(int day)
        {
            return new DateTime(2000, 1, 1) + TimeSpan.FromDays(day);
        }

        public int DaysLeft()
        {
            LicenseData data = this.Data;
            if (data == null)
            {
                return -1;
            }
            return ComputeDaysLeft(this.IsActive ? GetRunTimeBaseDate(data) : GetDesignTimeBaseDate(data), (this.IsActive) ? data.TrialExpiryDay : data.ExpiryDay);
        }

        private DateTime GetRunTimeBaseDate(LicenseData data)
        {
            DateTime baseDate = this.BaseDate;
            DateTime expiry = DateTime.MaxValue;

            if (!data.IsOpenEnded)
            {
                if (data.ExpiryDay > 0)
                    expiry = DayToDate(data.ExpiryDay);
                else if (data.ExpiryDay < 0)
                    expiry = DayToDate(data.IssueDay) + TimeSpan.FromDays(-data.ExpiryDay);
            }
            return expiry > baseDate ? expiry : baseDate;
        }

        private DateTime GetDesignTimeBaseDate(LicenseData data)
        {
            DateTime issued = DayToDate(data.IssueDay);

            if (data.IsOpenEnded)
            {
                if (this.BaseDate >= issued)
                {
                    if (this.BaseDate.Year < 2050)
                    {
                        return this.BaseDate;
                    }
                }
            }

            return issued;
        }

        public void GetStatus(out Tier status, out string message)
        {
            var product = new T();

            if (string.IsNullOrEmpty(this.NativeData))
            {
                status = Tier.Zero;
                message = "No License";
                return;
            }

            status = Tier.One;
            message = "Invalid License";

            LicenseData data = this.Data;
            if (data == null)
            {
                return;
            }
            if (data.ProductId != product.ProductId)
            {
                return;
            }

            if (!this.IsActive && !data.IsOpenEnded)
            {
                if (data.MachineId.StartsWith("**"))
                {
                    if(!data.MachineId.StartsWith(string.Format("**{0:X}", GetMachineHash())))
                    {
                        return;
                    }
                    if(data.MachineId.EndsWith("-build") && !IsBuildHost())
                    {
                        return;
                    }
                }
                else if (data.MachineId != Environment.MachineName)
                {
                    return;
                }
            }

            int days = this.DaysLeft();
            bool expired = days < 0;
            string daysText = days == int.MaxValue ? "" : string.Format(CultureInfo.InvariantCulture, " ({0} days left)", days);
            if (data.IsTrial)
            {
                status = expired ? Tier.Five : Tier.Four;
                message = expired ? "Trial License, Expired" : "Trial License, Activated" + daysText;
            }
            else
            {
                status = expired ? Tier.Three : Tier.Two;
                message = expired ? "Product License, Expired" : "Product License, Activated" + daysText;
            }
        }

        private static int GetMachineHash()
        {
            string name = Environment.MachineName;
            short hash = 0;
            for(int i = 0; i < name.Length; i++)
            {
                short c = (short)name[i];
                hash ^= (short)(c << i | c >> 16 - i);
            }
            hash = (short)((short)(hash >> 4 ^ hash) & 15);
            return hash;
        }

        private static bool IsBuildHost()
        {
            var assembly = System.Reflection.Assembly.GetEntryAssembly();
            if (assembly != null)
            {
                var fullName = assembly.FullName;
                if (fullName != null && fullName.StartsWith("lc", StringComparison.OrdinalIgnoreCase)
                    && fullName.EndsWith("PublicKeyToken=b03f5f7f11d50a3a", StringComparison.OrdinalIgnoreCase)
                )
                {
                    return true;
                }
            }
            return false;
        }
    }
}

#pragma warning restore 1591
