/*
 * Holds three resource-code strings; BusinessExceptionConverter sets only SubsystemCode.
 */
namespace AjaxPro
{
    public class ResourceInfo
    {
        public string SubsystemCode { get; set; }
        public string ModuleCode { get; set; }
        public string MessageCode { get; set; }
    }
}
