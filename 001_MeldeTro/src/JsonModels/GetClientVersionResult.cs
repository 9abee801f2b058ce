using MeldeTro;

namespace MeldeTro.JsonModels {
    // Used by both addon version check and client version check, hence more options
    public class GetClientVersionResult : RequestResult {
        /// <summary>
        /// Version strings for the two checks; which one is filled depends on the request.
        /// </summary>
        public string ClientVersion { get; set; }
        public string AddonVersion { get; set; }

        /// <summary>
        /// Table versions are numbers, so they can be compared with the local copy.
        /// </summary>
        public int PriceTableVersion { get; set; }
        public int ItemLookupTableVersion { get; set; }
    }
}
