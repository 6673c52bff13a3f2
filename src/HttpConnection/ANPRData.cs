namespace HttpConnection
{
    public class ANPRData
    {
        public string plateText { get; set; }

        // yyyyMMddTHHmmss
        public string datetime { get; set; }

        // server:user:password of the Wave server
        public string sensorProviderID { get; set; }

        // the logicalId of the Wave camera
        public string channel { get; set; }
    }
}
