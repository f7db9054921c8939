/*
 * Registers three keywords on a StringParameters set, each computed when resolved from other
 * parameters: the root path of Directory, the time elapsed since OfflineTime, and the time left
 * before that elapsed time reaches MaxOfflineTime. Both time keywords resolve to null when a
 * parameter they need is absent.
 */
using System;
using System.Globalization;
using GardeNo.UI.Utilities;
using GardeNo.Utilities;

public static class HardlinkBackupKeywords {
    public static void RegisterBackupVariables(this StringParameters p_keywords) {
        p_keywords.AddVariableResolver("Drive", (name, p) => {
            var dir  = p["Directory"];

            return PathUtilities.GetRootPath(dir);
        });

        p_keywords.AddVariableResolver("OfflineTimeSpan", (name, p) => {
            var value = p["OfflineTime"];
            if (value != null) {
                return DateTime.Now.Subtract(DateTime.Parse(value, CultureInfo.InvariantCulture)).ToNiceString(true, TimeSpan.FromSeconds(1), null);
            }

            return null;
        });

        p_keywords.AddVariableResolver("OfflineTimeoutRemaining", (name, p) => {
            var value = p["OfflineTime"];
            var max   = p["MaxOfflineTime"];

            if (value != null && max != null) {
                // OfflineTime is parsed with the invariant culture, while MaxOfflineTime goes
                // through TimeSpan.Parse with the current culture. For example, a start 10 minutes
                // ago with a maximum of 01:00:00 leaves 50 minutes, and the span turns negative
                // once the limit has passed.
                var start   = DateTime.Parse(value, CultureInfo.InvariantCulture);
                var maxOfflineTime = TimeSpan.Parse(max);

                return maxOfflineTime.Subtract(DateTime.Now.Subtract(start)).ToNiceString(true, TimeSpan.FromSeconds(1), null);
            }

            return null;
        });
    }
}
