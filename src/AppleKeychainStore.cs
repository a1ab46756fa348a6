/*
 * Keeps string values under string keys through the native plugin's keychain functions and
 * registers itself as PlatformServices.SecureStore on Apple platforms before the first scene
 * loads. Get copies a native UTF-8 string into managed memory and then hands the pointer back to
 * welrelor_free.
 */
using System;
using System.Runtime.InteropServices;
using UnityEngine;

namespace Welrelor.Indoor.Platform.Apple
{
    public sealed class AppleKeychainStore : ISecureStore
    {
        private const string Lib = "WelrelorBle";

        [DllImport(Lib)] private static extern int welrelor_keychain_set(string key, string value);
        [DllImport(Lib)] private static extern IntPtr welrelor_keychain_get(string key);
        [DllImport(Lib)] private static extern void welrelor_keychain_delete(string key);
        /// <summary>
        /// Releases the buffers that welrelor_keychain_get returns.
        /// </summary>
        [DllImport(Lib)] private static extern void welrelor_free(IntPtr pointer);

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Register()
        {
            if (Application.platform != RuntimePlatform.OSXPlayer &&
                Application.platform != RuntimePlatform.OSXEditor &&
                Application.platform != RuntimePlatform.IPhonePlayer)
            {
                return;
            }

            PlatformServices.SecureStore = new AppleKeychainStore();
        }

        public string Get(string key)
        {
            var pointer = welrelor_keychain_get(key);
            // A zero pointer is reported to callers as null.
            if (pointer == IntPtr.Zero)
            {
                return null;
            }

            // The finally block frees the native buffer even if the UTF-8 conversion throws.
            try
            {
                return Marshal.PtrToStringUTF8(pointer);
            }
            finally
            {
                welrelor_free(pointer);
            }
        }

        public void Set(string key, string value)
        {
            var status = welrelor_keychain_set(key, value);
            // A nonzero status is only logged, never thrown, so callers cannot see that the save
            // failed.
            if (status != 0)
            {
                Debug.LogWarning($"[keychain] could not save {key} (OSStatus {status})");
            }
        }

        /// <summary>
        /// The native delete returns no status, so its outcome is not checked.
        /// </summary>
        public void Delete(string key) => welrelor_keychain_delete(key);
    }
}
