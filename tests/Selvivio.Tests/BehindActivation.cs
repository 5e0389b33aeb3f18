namespace Selvivio.Tests
{
    using System;
    using System.Collections.Generic;
    using System.Reflection;
    using System.Runtime.InteropServices;
    using System.Runtime.Serialization;
    using SkeletonApi = Selvivio.SkeletonTracking.Api;

    /// <summary>
    /// Builds the APIs behind their activation checks, which the stand-ins always refuse, the way
    /// their constructors end after a successful check. For tests alone.
    /// </summary>
    internal static class BehindActivation
    {
        [DllImport("selvivio_engine.dll")]
        private static extern ReturnCode stub_open_handle(out IntPtr handle);

        [DllImport("selvivio_skeleton_tracking.dll")]
        private static extern ReturnCode stub_skel_open_handle(out IntPtr handle);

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

        /// <summary>
        /// A skeleton tracking Api holding the handle that a successful activation would give.
        /// </summary>
        internal static SkeletonApi SkeletonTracking(SkeletonApi.TrackingOptions trackingOptions = null)
        {
            SkeletonApi api = (SkeletonApi)FormatterServices.GetUninitializedObject(typeof(SkeletonApi));
            ErrorHandler.Handle(stub_skel_open_handle(out IntPtr handle));
            api.Handle = new Selvivio.SkeletonTracking.CM_SafeSkeletonTrackingHandle(handle);
            BindingFlags flags = BindingFlags.NonPublic | BindingFlags.Instance;
            typeof(SkeletonApi).GetField("trackingHistorySkelBuffers", flags).SetValue(api, new SortedDictionary<int, Selvivio.SkeletonTracking.TrackingContext>());
            typeof(SkeletonApi).GetField("trackingOptions", flags).SetValue(api, trackingOptions);
            return api;
        }
    }
}
