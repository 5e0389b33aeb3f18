namespace Selvivio.Tests
{
    using System;
    using System.Runtime.InteropServices;
    using System.Runtime.Serialization;

    /// <summary>
    /// Builds the APIs behind their activation checks, which the stand-ins always refuse, the way
    /// their constructors end after a successful check. For tests alone.
    /// </summary>
    internal static class BehindActivation
    {
        [DllImport("selvivio_engine.dll")]
        private static extern ReturnCode stub_open_handle(out IntPtr handle);

        /// <summary>
        /// An engine Api holding the handle that a successful activation would give.
        /// </summary>
        internal static Api Engine()
        {
            Api api = (Api)FormatterServices.GetUninitializedObject(typeof(Api));
            ErrorHandler.Handle(stub_open_handle(out IntPtr handle));
            api.Handle = new CM_SafeHandle(handle);
            return api;
        }
    }
}
