/*
 * Gives named long values to certificate check results, where None is zero and each other member
 * is fixed to a hexadecimal literal.
 */
using System.Web;
using System.Web.Security;
using System.Xml.Schema;
using System.Xml.XPath;
using System.Xml.Serialization;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Resources;
using System.Security;
using System.Security.AccessControl;

namespace WPMobileProxy
{
	public enum CertificateProblem : long {
			None = 0,
            /// <summary>
            /// The literal is an unsigned 32-bit value, so the cast keeps it positive: 0x800B0101
            /// becomes 2148204801.
            /// </summary>
            CertEXPIRED = unchecked((long)0x800B0101),
            CertVALIDITYPERIODNESTING = unchecked((long)0x800B0102),
            CertROLE = unchecked((long)0x800B0103),
            CertPATHLENCONST = unchecked((long)0x800B0104),
            CertCRITICAL = unchecked((long)0x800B0105),
            CertPURPOSE = unchecked((long)0x800B0106),
            CertISSUERCHAINING = unchecked((long)0x800B0107),
            CertMALFORMED = unchecked((long)0x800B0108),
            CertUNTRUSTEDROOT = unchecked((long)0x800B0109),
            /// <summary>
            /// The values are not contiguous, so members cannot be reached by incrementing from one
            /// another.
            /// </summary>
            CertCHAINING = unchecked((long)0x800B010A),
            CertREVOKED = unchecked((long)0x800B010C),
            CertUNTRUSTEDTESTROOT = unchecked((long)0x800B010D),
            CertREVOCATION_FAILURE = unchecked((long)0x800B010E),
            CertCN_NO_MATCH = unchecked((long)0x800B010F),
            CertWRONG_USAGE = unchecked((long)0x800B0110),
            CertUNTRUSTEDCA = unchecked((long)0x800B0112)
	}
}
