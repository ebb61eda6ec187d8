#pragma warning disable 1591

namespace C1.Util.Licensing
{
    internal class KeyToken
    {
        internal const string UnitTestPublicKey =
            @"002400000480000094000000060200000024000052534131000400000100010089655ec08126445158e51f7a7118db51f9b4d3c91f369e3c5d7f37649299ef7126d673cf775dff9643383df63ebde65914300b2c54706dc0351e9e69e3948534deb23c84b5ea4c8db194b647b2e659bc9417dedc53fd597d92a5a468e3f84110382323039afa229892e9325ef279ae800497975100abfa641b193e90fcada6b5";

        internal const string UnitTestPublicKeyToken = "3a06bca7c7981734";

        internal const string FlexGridPublicKeyToken = "79882d576c6336da";

        internal const string TrueDBGridPublicKeyToken = "75ae3fb0e2b1e0da";
    }
}

#pragma warning restore 1591
