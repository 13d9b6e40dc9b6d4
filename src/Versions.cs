/*
 * Orders dotted version strings by their numeric parts. Compare returns -1, 0 or 1, and Detection
 * uses it for the downgrade and same-version cases and to pick the best registry entry.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace BipFlowSetup
{
    static class Versions
    {
        // Compara os componentes numéricos em ordem (0.4.0 < 0.4.1, 10 > 9); o que não é
        // número conta como zero.
        public static int Compare(string a, string b)
        {
            int[] x = Parse(a), y = Parse(b);
            // Missing components count as 0, so "0.4" equals "0.4.0". A null or empty version
            // equals "0".
            for (int i = 0; i < Math.Max(x.Length, y.Length); i++)
            {
                int vx = i < x.Length ? x[i] : 0, vy = i < y.Length ? y[i] : 0;
                if (vx != vy) return vx < vy ? -1 : 1;
            }
            return 0;
        }

        static int[] Parse(string v)
        {
            List<int> parts = new List<int>();
            if (String.IsNullOrEmpty(v)) return parts.ToArray();
            // Removes a leading v.
            v = v.Trim().TrimStart('v', 'V');
            int cut = v.IndexOfAny(new[] { '-', '+', ' ' });
            // Drops anything from '-', '+' or a space onward. For example, "v0.5.0-beta" gives
            // [0,5,0].
            if (cut >= 0) v = v.Substring(0, cut);
            foreach (string seg in v.Split('.'))
            {
                int n;
                // A segment that isn't a plain number counts as 0. For example, "1.x" gives [1,0].
                parts.Add(Int32.TryParse(seg, NumberStyles.None, CultureInfo.InvariantCulture, out n) ? n : 0);
            }
            return parts.ToArray();
        }
    }
}
