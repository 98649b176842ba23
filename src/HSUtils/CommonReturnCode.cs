/*
 * Results of binding a library export to a delegate, each with display text for ToStringValue.
 */
namespace HSUtils
{
    public enum CommonReturnCode
    {
        [StringValue("Success")]
        CRET_APIWRAPPER_RESULT_SUCCESS = 0,
        [StringValue("Library module handle is invalid")]
        CRET_APIWRAPPER_INVALID_MODULE_HANDLE = 0x1001,
        [StringValue("Exported function not found in library")]
        CRET_APIWRAPPER_PROC_NOT_FOUND = 0x1002,
    }
}
