/*
 * Plain record of three public strings; Newtonsoft maps public fields by name.
 */
namespace FenviFen
{
    public class FirmwareEntry
    {
        public string Version;
        public string Bin;
        public string Notes;
    }
}
