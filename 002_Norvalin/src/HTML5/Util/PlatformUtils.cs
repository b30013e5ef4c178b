/*
 * Finds out at run time whether a Silverlight host is present by reflecting on the System.Windows
 * Application type, and caches the answer in a static flag. Init fills that cache and calls
 * Origin.GetSourceOrigin before other code needs them.
 */
using System;
using System.Reflection;
using Norvalin.HTML5.Impl;

namespace Norvalin.HTML5.Util
{
    public class PlatformUtils
    {
        public static void Init()
        {
            IsSilverlight();
            Origin.GetSourceOrigin();
        }

        /// <summary>
        /// -1 means not yet checked, 1 means a Silverlight host was found, and 0 means it was not.
        /// </summary>
        private static int _isSilverlight = -1;

        internal static bool IsSilverlight()
        {
            // note: the check may run multiple times due to race conditions, but we don't care since it
            // will be the same every time
            if (_isSilverlight == -1)
            {
                _isSilverlight = GetSilverlightHost() != null ? 1 : 0;
            }

            return _isSilverlight != 0;
        }

        internal static bool IsDotNet()
        {
            return !IsSilverlight();
        }

        internal static Object GetSilverlightHost()
        {
            Type app = GetUnderlyingPlatformType("System.Windows", "Application");

            // Type.GetType returns null when the type can't be resolved, and in that case the
            // method reports no host.
            if (app == null)
            {
                return null;
            }

            PropertyInfo property = app.GetProperty("Current");
            MethodInfo mget = property.GetGetMethod();
            // Current is static, so its getter is invoked with a null target.
            Object current = mget.Invoke(null, null);

            // The Host property is read from the Application object's runtime type, and its value
            // is returned.
            MethodInfo mgethost = current.GetType().GetProperty("Host").GetGetMethod();
            return mgethost.Invoke(current, null);
        }

        internal static Type GetUnderlyingPlatformType(String ns, String name)
        {
            // Builds an assembly-qualified name in which the assembly name equals the namespace,
            // such as System.Windows.Application, System.Windows, followed by a fixed version,
            // culture and public key token.
            return Type.GetType(ns + Type.Delimiter + name + ", " + ns + ", " + "Version=2.0.5.0" + ", Culture=neutral" + ", PublicKeyToken=7cec85d7bea7798e");
        }
    } // class PlatformUtils
} // namespace Norvalin.HTML5.Util
