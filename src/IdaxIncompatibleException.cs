/*
 * Reports that a feature needs a newer device config version than the instrument has. Test reads
 * the version from the instrument and throws when it is missing or lower, and Message queries the
 * instrument again, falling back to "unknown" if that query fails.
 */
using System;

namespace MixHardware
{
    public class IdaxIncompatibleException : Exception
    {
        public Version RequiredVersion { get; private set; }
        public IdaxPlatform Instr { get; private set; }

        public override string Message
        {
            get
            {
                try
                {
                    // The version is fetched each time Message is read, so building the text talks
                    // to the instrument.
                    return String.Format(Properties.Resources.FeatureRevisionError, RequiredVersion.ToString(), Instr.GetVersion());
                }
                catch (Exception)
                {
                    return String.Format(Properties.Resources.FeatureRevisionError, RequiredVersion.ToString(), "unknown");
                }
            }
        }

        public IdaxIncompatibleException(Version required, IdaxPlatform instr)
        {
            RequiredVersion = required;
            Instr = instr;
        }

        public static void Test(Version required, IdaxPlatform instr)
        {
            Version deviceConfigVersion;
            String config, tag, buildConfig;
            instr.GetVersion(out deviceConfigVersion, out config, out tag, out buildConfig);
            if (deviceConfigVersion == null)
                throw new IdaxIncompatibleException(required, instr);
            // Versions compare field by field: 2.0.516 is below 2.0.517 and throws, while 2.1.0
            // passes.
            if (deviceConfigVersion < required)
                throw new IdaxIncompatibleException(required, instr);
        }
    }
}
