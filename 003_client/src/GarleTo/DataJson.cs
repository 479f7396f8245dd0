using System;
using System.Collections.Generic;
using System.Globalization;
using System.Web.Script.Serialization;

namespace GarleTo {
    // JSON for the service, the saved state and the sing-box config; no length cap, as configs carry whole rule sets.
    internal static class DataJson {
        static JavaScriptSerializer Serializer() { return new JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 256 }; }
        internal static T Read<T>(string text) { return Serializer().Deserialize<T>(text); }
        internal static string Write(object value) { return Serializer().Serialize(value); }
        internal static long Long(Dictionary<string, object> data, string key) {
            object value;
            if (data == null || !data.TryGetValue(key, out value) || value == null) return 0;
            return Convert.ToInt64(value, CultureInfo.InvariantCulture);
        }
    }
}
