// Stand-in for the Plugin.XamarinNordicDFU library: the events a firmware upload raises and the
// status and error codes it reports.
using System;

namespace Plugin.XamarinNordicDFU
{
    public enum Status
    {
        CONNECTING,
        CONNECTING_TO_RESTARTED_DEVICE,
        CHANGING_DEVICE_NAME,
        PREPROCESS,
        RESTARTING_DEVICE,
        UPLOADING_FIRMWARE,
        WAITING_DEVICE_RESTART,
    }

    public enum ExtendedErrors
    {
        NRF_DFU_EXT_ERROR_VERIFICATION_FAILED,
        NRF_DFU_EXT_ERROR_HW_VERSION_FAILURE,
    }

    public enum ResponseErrors
    {
        NRF_DFU_RES_CODE_OPERATION_NOT_PERMITTED,
        NRF_DFU_RES_CODE_INVALID_PARAMETER,
    }

    public delegate void StatusChangedHandler(Status status);
    public delegate void FirmwareProgressChangedHandler(float progress, TimeSpan elapsed);
    public delegate void TransferCompleteHandler(TimeSpan elapsed);
    public delegate void ResponseErrorHandler(ResponseErrors error);
    public delegate void ExtendedErrorHandler(ExtendedErrors error);

    public static class DFUEvents
    {
        public static StatusChangedHandler OnStatusChanged;
        public static FirmwareProgressChangedHandler OnFirmwareProgressChanged;
        public static TransferCompleteHandler OnTransferComplete;
        public static ResponseErrorHandler OnResponseError;
        public static ExtendedErrorHandler OnExtendedError;
    }
}
