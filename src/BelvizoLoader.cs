/*
 * Loads a native shared library from the Lambda task root and exposes its check_request export as
 * a managed delegate. This happens once, in the static constructor, on first use of the class. If
 * the library or the symbol cannot be found, the constructor throws. The runtime then surfaces
 * this as a type initialization error on every access.
 */
using System;
using System.Runtime.InteropServices;

namespace Belvizo {
    internal static class BelvizoLoader {
        /// <summary>
        /// The two length arguments are the byte counts of the marshalled strings, not character
        /// counts.
        /// </summary>
        internal delegate byte CheckRequestDelegate(string request, int requestLength, string context, int contextLength);
        internal static readonly CheckRequestDelegate CheckRequest;

        [DllImport("libdl.so.2")]
        private static extern IntPtr dlopen(string fileName, int flag);

        [DllImport("libdl.so.2")]
        private static extern IntPtr dlsym(IntPtr handle, string symbol);

        static BelvizoLoader() {
            // With RTLD_NOW, unresolved dependencies of the library make dlopen fail here rather
            // than at the first call.
            IntPtr belvizo = dlopen(Environment.GetEnvironmentVariable("LAMBDA_TASK_ROOT") + "/belvizo/libtw_serverless.so", 2 /* RTLD_NOW */);
            IntPtr checkRequest;

            if (belvizo == IntPtr.Zero) {
                // Maybe we're executing from the .NET Lambda sample project and not from a clean publish output directory. Try going one directory up.
                belvizo = dlopen(Environment.GetEnvironmentVariable("LAMBDA_TASK_ROOT") + "/../belvizo/libtw_serverless.so", 2 /* RTLD_NOW */);
                if (belvizo == IntPtr.Zero) {
                    throw new Exception("[Belvizo] Failed to find Belvizo runtime");
                }
            }

            checkRequest = dlsym(belvizo, "check_request");

            if (checkRequest == IntPtr.Zero) {
                throw new Exception("[Belvizo] Failed to find check_request function");
            }

            // A zero return from check_request means the request is allowed.
            CheckRequest = Marshal.GetDelegateForFunctionPointer<CheckRequestDelegate>(checkRequest);
        }
    }
}
