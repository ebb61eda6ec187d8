/*
 * Decides once per process whether use is licensed, turning the resolver's tier into a numeric
 * state: 1 to 3 are failures, 4 is licensed and 5 is trial. The state indexes messages (state
 * minus 1). Failure states throw UnauthorizedAccessException through Notify. Validate depends on
 * the static fields validated and licenseState, and sets LicenseResolver.ProductCodes before each
 * status query.
 */
using System;
using C1.Util.Licensing;

internal static class LicenseValidator
{
    /// <summary>
    /// Backing value for LicenseKey; null means the built-in list has not been filled in yet.
    /// </summary>
    internal static string licenseKeyValue;
    /// <summary>
    /// Keeps the trial notice to a single time in the process.
    /// </summary>
    private static bool trialNoticeShown;

    internal static string LicenseKey
    {
        get
        {
            // Appending to a null string starts from an empty one, so after the first read the
            // field holds the fixed comma-separated code list.
            if (LicenseValidator.licenseKeyValue == null)
            {
                LicenseValidator.licenseKeyValue += "SE,DS";
                LicenseValidator.licenseKeyValue += ",S6,S8,BZ,AJ,AH,WU,XI,XA,XE";
            }
            return LicenseValidator.licenseKeyValue;
        }
        set
        {
            LicenseValidator.licenseKeyValue = value;
        }
    }

    /// <summary>
    /// Returns at once after a success has been recorded. Otherwise it resolves a state and either
    /// throws or, for a trial, notifies.
    /// </summary>
    internal static void Validate()
    {
        if (LicenseValidator.validated)
        {
            return;
        }
        int? key = default(int?);
        int num = 0;
        // IsDesignTime returns false, so this block is skipped and the flow goes straight to the
        // run-time check.
        if (LicenseValidator.IsDesignTime())
        {
            IProductCatalog<DefaultProduct> status = LicenseValidator.GetDesignTimeStatus();
            Tier level = status.Status;
            if (level != Tier.Two && level == Tier.Four)
            {
                key = status.DaysLeft();
                if (level == Tier.Zero || level == Tier.One)
                {
                    num = 1;
                }
                else if (level == Tier.Three)
                {
                    num = 2;
                }
                else
                {
                    num = 3;
                }
                var message = LicenseValidator.GetMessage((level == Tier.Zero) ? 0 : (num - 1), key);
                LicenseValidator.Notify(message, delegate
                {
                    throw new UnauthorizedAccessException(message);
                });
            }
        }
        // Only a cached state of 4 is reused. The default int.MinValue, or any failure, sends the
        // check back to the resolver.
        if (LicenseValidator.licenseState != 4)
        {
            // An approved caller skips the resolver and sets both the validated flag and the
            // cached state to 4.
            if (ApprovedCallerAttribute.IsCallerApproved())
            {
                LicenseValidator.validated = true;
                LicenseValidator.licenseState = (num = 4);
            }
            else
            {
                IProductCatalog<DefaultProduct> status2 = LicenseValidator.GetRunTimeStatus();
                // If the resolver returns null, num stays 0, which reaches the failure branch
                // below with message index -1.
                if (status2 != null)
                {
                    Tier level2 = status2.Status;
                    // Tier mapping: Two gives 4 (licensed), Four gives 5 (trial with days left),
                    // Zero and One give 1, Three gives 2, and any other tier gives 3.
                    if (level2 == Tier.Two)
                    {
                        num = 4;
                    }
                    else if (num < 4 && level2 == Tier.Four)
                    {
                        num = 5;
                        key = status2.DaysLeft();
                    }
                    else if (level2 == Tier.Zero || level2 == Tier.One)
                    {
                        num = 1;
                    }
                    else
                    {
                        num = ((level2 == Tier.Three) ? 2 : 3);
                    }
                    LicenseValidator.licenseState = num;
                }
            }
        }
        else
        {
            num = LicenseValidator.licenseState;
        }
        // Every state outside 4 and 5 fails. State 1 picks messages[0], and a state of 0 gives -1,
        // which GetMessage clamps to 0.
        if (num < 4 || num > 5)
        {
            var message = LicenseValidator.GetMessage(num - 1, key);
            LicenseValidator.Notify(message, delegate
            {
                throw new UnauthorizedAccessException(message);
            });
            return;
        }
        // State 5 selects messages[4], the trial text with the remaining days filled in.
        if (num == 5 && !LicenseValidator.trialNoticeShown)
        {
            LicenseValidator.trialNoticeShown = true;
            LicenseValidator.Notify(LicenseValidator.GetMessage(num - 1, key));
        }
    }

    /// <summary>
    /// Picks a message by index and, when it contains "{0}", fills in days. A null days value
    /// formats as an empty string.
    /// </summary>
    private static string GetMessage(int state, int? days)
    {
        var array = LicenseValidator.messages;
        if (state < 0 || state > array.Length)
        {
            state = 0;
        }
        var text = array[state];
        if (text.IndexOf("{0}") > -1)
        {
            text = string.Format(text, days);
        }
        return text;
    }

    /// <summary>
    /// When createException is given it is invoked, and the callers here pass one that throws. The
    /// call returns only when no callback is passed.
    /// </summary>
    private static void Notify(string m, Action createException = null)
    {
        if (createException != null)
        {
            createException.Invoke();
        }
    }

    private static IProductCatalog<DefaultProduct> GetRunTimeStatus()
    {
        // ProductCodes must be set before the resolver query so that the query sees the current
        // key list.
        LicenseResolver.ProductCodes = LicenseValidator.LicenseKey;
        return LicenseResolver.GetRunTimeLicenseFor(LicenseValidator.product);
    }

    private static IProductCatalog<DefaultProduct> GetDesignTimeStatus()
    {
        LicenseResolver.ProductCodes = LicenseValidator.LicenseKey;
        var status = LicenseResolver.GetDesignTimeLicense();
        if (status != null)
        {
            status.GetStatus(out _, out _);
        }
        else
        {
            // Returns a no-license status in place of a null result.
            status = LicenseResolver.CreateNoLicense(LicenseValidator.product, false);
        }
        return status;
    }

    private static bool IsDesignTime()
    {
        return false;
    }

    /// <summary>
    /// Index 0 is the invalid or missing key text, 1 expired key, 2 trial ended, 3 valid, and 4 the
    /// trial notice with a days placeholder.
    /// </summary>
    internal static string[] messages = new[]
    {
            "VelteNor のライセンスキーが無効か見つかりません。",
            "VelteNor のライセンスキーの有効期間が終了しました新しいキーでアプリケーションをリビルドしてください。",
            "VelteNor のトライアル期間が終了しました。",
            "VelteNor のライセンスは有効です。",
            "このアプリケーションは VelteNor のトライアル版を使用してビルドされています。トライアル期間はあと {0} 日です。"
        };

    private static DefaultProduct product = new DataServicesProduct();
    private static bool validated = false;
    /// <summary>
    /// int.MinValue marks a state that has not been resolved yet.
    /// </summary>
    private static int licenseState = int.MinValue;
}
