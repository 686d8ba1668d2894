/*
 * Plain property bags describing a service's status: open port name and number pairs, certificate
 * issuer, subject and validity strings, and two status strings. They carry no behavior, and every
 * property starts as null, false or zero until set.
 */
using System.Collections.Generic;

namespace RallaVia
{
    public class OpenPortList
    {
        public string openPortName { get; set; }
        public int openPortNum { get; set; }
    }

    public class SsldetailInfo
    {
        public bool isNeedToRestartCYLEBEX { get; set; }
        public string issuerDN { get; set; }
        public string notAfter { get; set; }
        public string notBefore { get; set; }
        public string subjectDN { get; set; }
    }

    public class ServiceStatus
    {
        public List<OpenPortList> openPortList { get; set; }
        public SsldetailInfo ssldetailInfo { get; set; }
        public string contactImageTransferStatus { get; set; }
        public string backUpFolder { get; set; }
    }
}
