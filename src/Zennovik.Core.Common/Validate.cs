using System.Runtime.CompilerServices;

namespace Zennovik.Core.Common
{
    /// <summary>Argument checks</summary>
    public static class Validate
    {
        public static bool IsNullOrEmpty(string value) => string.IsNullOrEmpty(value);

        /// <summary>
        /// name defaults to the caller's argument text: ThrowIfNull(key) reports "key".
        /// </summary>
        public static void ThrowIfNull(object value, [CallerArgumentExpression(nameof(value))] string name = null)
        {
            if (value is null) throw new ArgumentNullException(name);
        }
    }
}

namespace Zennovik.Core.Common.Extensions { }

namespace Zennovik.Core.Common.Services { }
