/*
 * Maps an environment name to a KnownEnvironment and records both the normalized text and the
 * result in XwcContext. It rejects unknown or custom values unless the flags allow them.
 */
using System;

namespace RalvoTo.Xwc.Core.Misc
{
    public static class Environments
    {
        public static KnownEnvironment ToKnownEnvironment(string text, bool acceptCustom = false, bool throwForUnknown = true)
        {
            var environment = KnownEnvironment.Unknown;
            if (!string.IsNullOrWhiteSpace(text))
            {
                // The text is trimmed and lowercased first, so " Staging " matches "staging" and
                // gives StagingCustomer; blank input leaves EnvironmentText unchanged.
                XwcContext.EnvironmentText = text.ToLowerInvariant().Trim();
                switch (XwcContext.EnvironmentText)
                {
                    case "development":
                    case "dev":
                        environment = KnownEnvironment.Development;
                        break;

                    case "staging-customer":
                    case "staging":
                        environment = KnownEnvironment.StagingCustomer;
                        break;

                    case "staging-dev":
                    case "staging-development":
                        environment = KnownEnvironment.StagingDevelopment;
                        break;

                    case "production":
                    case "prod":
                        environment = KnownEnvironment.Production;
                        break;

                    // Any other non-blank name, such as "qa", becomes Custom.
                    default:
                        environment = KnownEnvironment.Custom;
                        break;
                }
            }

            // The result is stored before validation, so a rejected value is still recorded in
            // XwcContext.
            XwcContext.Environment = environment;
            // Null or blank text throws by default; pass throwForUnknown as false to get Unknown
            // back instead.
            if ((environment == KnownEnvironment.Unknown) && throwForUnknown)
                throw new Exception("unknown or missing environment");
            if ((environment == KnownEnvironment.Custom) && !acceptCustom)
                throw new Exception($"custom environment '{text}' passed, but not accepted");

            return environment;
        }
    }
}
