namespace GarleTo {
    // A VPN location as the service lists it.
    internal sealed class ServerNode {
        public string id { get; set; }
        public string country { get; set; }
        public string city { get; set; }
        public string probeUrl { get; set; }
        public bool online { get; set; }
        public bool reserve { get; set; }
        public int? loadPercent { get; set; }
    }
}
