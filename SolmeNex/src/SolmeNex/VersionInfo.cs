/*
 * Groups beta, production and alpha Version values; any may be null.
 */
using System;

namespace SolmeNex
{
    public class VersionInfo
    {
        public Version BetaVersion { get; set; }

        public Version ProductionVersion { get; set; }

        public Version AlphaVersion { get; set; }
    }
}
