/*
 * Wraps native handles in SafeHandle subclasses that each pair the raw pointer with the native
 * destroy function for its kind, so disposal or finalization frees the native object through that
 * function.
 */
namespace Selvivio
{
    using System;
    using System.Runtime.ConstrainedExecution;
    using System.Runtime.InteropServices;
    using System.Security;
    using System.Security.Permissions;

    /// <summary>
    /// Class that is a handle to the resource allocated natively.
    /// Makes sure SafeHandle cleanups are handled properly
    /// </summary>
    public class BaseSafeHandle : SafeHandle
    {
        /// <summary>
        /// Matches the native destroy functions, which take the pointer by reference.
        /// </summary>
        public delegate ReturnCode DestroyHandle(ref IntPtr handle);

        protected DestroyHandle _destroyHandle;

        /// <summary>
        /// ownsHandle is true, so the runtime calls ReleaseHandle on disposal or finalization; a
        /// zero handle counts as invalid and is never released.
        /// </summary>
        public BaseSafeHandle(IntPtr handle, DestroyHandle destroyHandle)
            : base(IntPtr.Zero, true)
        {
            base.SetHandle(handle);
            _destroyHandle = destroyHandle;
        }

        public override bool IsInvalid => handle == IntPtr.Zero;

        protected override bool ReleaseHandle()
        {
            // A non-success code from the destroy function makes this return false.
            return _destroyHandle(ref handle) == ReturnCode.CM_SUCCESS;
        }
    }

    public class CM_SafeHandle : BaseSafeHandle
    {
        public CM_SafeHandle(IntPtr handle)
            : base(handle, NativeMethods.cm_destroy_handle) 
        { 
        }
    }

    public class CM_AsyncRequestHandle : BaseSafeHandle
    {
        public CM_AsyncRequestHandle(IntPtr asyncHandle)
            : base(asyncHandle, NativeMethods.cm_destroy_async_inference_handle)
        {
        }
    }
}
