/*
 * Finds signing certificates on smart cards through PKCS#11 libraries, and also holds raw APDU
 * probes that identify card families over PC/SC. getMiddlewareType tries each library in
 * Pkcs11Files in order and hands it to getPkcs11Data, which opens every slot with a token and
 * keeps the X.509 certificates that pass a key-usage filter. Each kept certificate becomes a
 * MiddlewareData entry appended to the caller's list. The probe methods (isSafeSign, isNetset,
 * isHalcom, isEsmart) send hex command strings through SCardReader.Transmit and return false as
 * soon as a transmit fails or a reply is short or lacks status 0x9000.
 */
using System;
using System.Collections.Generic;
using PCSC;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI.MechanismParams;
using Net.Pkcs11Interop.HighLevelAPI;
using iTextSharp.text.pdf.security;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Utilities.Encoders;
using Org.BouncyCastle.X509.Store;
using Org.BouncyCastle.X509;
using Net.Pkcs11Interop.PDF;
using Org.BouncyCastle.Crypto.Digests;
using System.Runtime.ExceptionServices;
using System.Security;

namespace MySystemTray.PCSC
{
    class SmartCardUtil
    {
        /// <summary>
        /// Hex command strings below are turned into bytes by StringToByteArray just before they
        /// are sent, so each must have an even number of hex digits.
        /// </summary>
        private static string AID = "00A404000CA000000063504B43532D313500";
        private static string GET_DATA_SAFESIGN = "00CA01010A";
        private static string ESMART_AID = "00A4040006A00000001880";
        private static string HALCOM_AID = "00A4040006A00000004149";
        private static string NETSET_ROOT = "00A4000002700000";
        private static string NETSET_ID = "00A4000002700100";
        private static string NETSET_CF = "00A400000270F100";

        /// <summary>
        /// Built once when the class is first used; isSafeSign compares a whole reply buffer,
        /// status bytes included, against it.
        /// </summary>
        static byte[] SAFE_SIGN_IP = StringToByteArray("4920616d2074686520536166655369676e204170706c6574206f6620412e452e542e204575726f706520422e562e20706c656173652061757468656e74696361746520796f757273656c662e0a");

        /// <summary>
        /// Compares two arrays element by element, stopping at the first difference. Either
        /// argument being null gives false, even when both are null, and two empty arrays give
        /// true.
        /// </summary>
        public static bool CompareByteArrays(byte[] firstArray, byte[] secondArray)
        {
            if (firstArray == null || secondArray == null)
            {
                return false;
            }
            if (firstArray.Length != secondArray.Length)
            {
                return false;
            }
            for (int i = 0; i < firstArray.Length; ++i)
            {
                if (firstArray[i] != secondArray[i])
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Reads two hex digits per output byte, so "00A4" becomes { 0x00, 0xA4 }. An odd-length
        /// string makes the final Substring call throw, and any non-hex digit makes Convert.ToByte
        /// throw.
        /// </summary>
        private static byte[] StringToByteArray(string hex)
        {
            int NumberChars = hex.Length;
            byte[] bytes = new byte[NumberChars / 2];
            for (int i = 0; i < NumberChars; i += 2)
                bytes[i / 2] = Convert.ToByte(hex.Substring(i, 2), 16);
            return bytes;
        }

        /// <summary>
        /// Joins the last two reply bytes big-endian: a reply ending in 0x90, 0x00 gives 0x9000. It
        /// throws rather than returning a value when fewer than two bytes are present, which is why
        /// callers check the length first.
        /// </summary>
        private static int GetStatusWord(byte[] FullApdu)
        {
            if (FullApdu == null || FullApdu.Length < 2)
            {
                throw new Iso7816.InvalidApduException("The response APDU is invalid.");
            }
            // The Status Words are the last 2 bytes of the response
            return (FullApdu[FullApdu.Length - 2] << 8) | FullApdu[FullApdu.Length - 1];
        }

        /// <summary>
        /// Needs a connected reader, since ActiveProtocol picks the PCI structure. Returns true
        /// either when the first select answers with exactly the bytes of SAFE_SIGN_IP, or when the
        /// follow-up command succeeds with a reply of the expected length.
        /// </summary>
        private static bool isSafeSign(SCardReader card)
        {
            byte[] command_apdu = StringToByteArray(AID);
            // A 256-byte buffer is passed by ref; the length checks after Transmit treat Length as
            // the size of the reply.
            byte[] response_apdu = new byte[256];
            var status = card.Transmit(SCardPCI.GetPci(card.ActiveProtocol), command_apdu, ref response_apdu);
            if (status != Error.Success)
            {
                return false;
            }
            if (response_apdu.Length < 2)
            {
                return false;
            }
            if (GetStatusWord(response_apdu) != 0x9000)
            {
                return false;
            }
            // A bare status word cannot match SAFE_SIGN_IP, so the comparison runs only when data
            // came back; a mismatch falls through to the second test and does not fail outright.
            if (response_apdu.Length > 2)
            {
                if (CompareByteArrays(response_apdu, SAFE_SIGN_IP))
                {
                    return true;
                }
            }
            //second test necessary if Applet was removed but PKCS11 still recognizes safesign by command above
            command_apdu = StringToByteArray(GET_DATA_SAFESIGN);
            response_apdu = new byte[256];
            var status2 = card.Transmit(SCardPCI.GetPci(card.ActiveProtocol), command_apdu, ref response_apdu);
            if (status2 != Error.Success)
            {
                return false;
            }
            if (response_apdu.Length < 2)
            {
                return false;
            }
            if (GetStatusWord(response_apdu) == 0x9000)
            {
                // Twelve bytes means ten data bytes followed by the two status bytes; any other
                // length, even with 0x9000, gives false.
                if (response_apdu.Length == 12)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Sends four selects in a fixed order, each depending on the one before it having
        /// succeeded, and returns true only if all four return 0x9000.
        /// </summary>
        private static bool isNetset(SCardReader card)
        {
            byte[] command_apdu = StringToByteArray(AID);
            byte[] response_apdu = new byte[256];
            var status = card.Transmit(SCardPCI.GetPci(card.ActiveProtocol), command_apdu, ref response_apdu);
            if (status != Error.Success)
            {
                return false;
            }
            if (response_apdu.Length < 2)
            {
                return false;
            }
            if (GetStatusWord(response_apdu) != 0x9000)
            {
                return false;
            }
            //select mf
            command_apdu = StringToByteArray(NETSET_ROOT);
            response_apdu = new byte[256];
            var status2 = card.Transmit(SCardPCI.GetPci(card.ActiveProtocol), command_apdu, ref response_apdu);
            if (status2 != Error.Success)
            {
                return false;
            }
            if (response_apdu.Length < 2)
            {
                return false;
            }
            // Unlike the first select, a non-0x9000 reply here is not rejected at once; it skips
            // the nested selects and reaches the final return false.
            if (GetStatusWord(response_apdu) == 0x9000)
            {
                //select 7001
                command_apdu = StringToByteArray(NETSET_ID);
                response_apdu = new byte[256];
                var status3 = card.Transmit(SCardPCI.GetPci(card.ActiveProtocol), command_apdu, ref response_apdu);
                if (status3 != Error.Success)
                {
                    return false;
                }
                if (response_apdu.Length < 2)
                {
                    return false;
                }
                if (GetStatusWord(response_apdu) == 0x9000)
                {
                    //select F100 x509 certificate EF
                    command_apdu = StringToByteArray(NETSET_CF);
                    response_apdu = new byte[256];
                    var status4 = card.Transmit(SCardPCI.GetPci(card.ActiveProtocol), command_apdu, ref response_apdu);
                    if (status4 != Error.Success)
                    {
                        return false;
                    }
                    if (response_apdu.Length < 2)
                    {
                        return false;
                    }
                    if (GetStatusWord(response_apdu) == 0x9000)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Returns true at once when the HALCOM_AID select succeeds. Otherwise it needs both the
        /// AID select and the later command to return 0x9000.
        /// </summary>
        private static bool isHalcom(SCardReader card)
        {
            byte[] command_apdu = StringToByteArray(HALCOM_AID);
            byte[] response_apdu = new byte[256];
            var status = card.Transmit(SCardPCI.GetPci(card.ActiveProtocol), command_apdu, ref response_apdu);
            if (status != Error.Success)
            {
                return false;
            }
            if (response_apdu.Length < 2)
            {
                return false;
            }
            if (GetStatusWord(response_apdu) == 0x9000)
            {
                return true;
            }
            //second test if TESTER removed
            command_apdu = StringToByteArray(AID);
            response_apdu = new byte[256];
            var status2 = card.Transmit(SCardPCI.GetPci(card.ActiveProtocol), command_apdu, ref response_apdu);
            if (status2 != Error.Success)
            {
                return false;
            }
            if (response_apdu.Length < 2)
            {
                return false;
            }
            // Reaching this point means the first select did not return 0x9000, so the fallback
            // path decides the result.
            if (GetStatusWord(response_apdu) != 0x9000)
            {
                return false;
            }
            //check if certificate
            command_apdu = StringToByteArray("00CA018301");
            response_apdu = new byte[256];
            var status3 = card.Transmit(SCardPCI.GetPci(card.ActiveProtocol), command_apdu, ref response_apdu);
            if (status3 != Error.Success)
            {
                return false;
            }
            if (response_apdu.Length < 2)
            {
                return false;
            }
            if (GetStatusWord(response_apdu) != 0x9000)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Performs a single select with ESMART_AID, and status 0x9000 alone is enough to return
        /// true.
        /// </summary>
        private static bool isEsmart(SCardReader card)
        {
            byte[] command_apdu = StringToByteArray(ESMART_AID);
            byte[] response_apdu = new byte[256];
            var status = card.Transmit(SCardPCI.GetPci(card.ActiveProtocol), command_apdu, ref response_apdu);
            if (status != Error.Success)
            {
                return false;
            }
            if (response_apdu.Length < 2)
            {
                return false;
            }
            if (GetStatusWord(response_apdu) != 0x9000)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Absolute library paths tried in this order, so entries from earlier libraries come first
        /// in the result list. A path that does not exist makes loading throw, and
        /// getMiddlewareType catches that and moves on.
        /// </summary>
        private static string[] Pkcs11Files = {
            "C:/Program Files/TrustEdgeID/netsetpkcs11_x64.dll",
            "C:/Windows/System32/aetpkss1.dll",
            "C:/Program Files (x86)/Personal/bin64/personal64.dll",
            "C:/Program Files/SafeNet/Authentication/SAC/x64/IDPrimePKCS1164.dll"
        };

        /// <summary>
        /// One entry per accepted certificate. Reader, label and serial describe the slot's token,
        /// so several certificates on one token repeat those values.
        /// </summary>
        public struct MiddlewareData
        {
            public string pkcs11Name;
            public string readerName;
            public string label;
            public string serialNumber;
            public string subjectCommonName;
            public string issuerOrganization;
            public string base64Certificate;
            /// <summary>
            /// Taken from IsValidNow when the list is built, so it can change later without this
            /// value being updated.
            /// </summary>
            public bool isCertTimeVaid;
        }

        /// <summary>
        /// Returns true when at least one certificate was added for this library. Exceptions from
        /// loading, sessions or parsing are not caught here; entries added before the exception
        /// stay in myPairs. The caller must supply a non-null list.
        /// </summary>
        private static bool getPkcs11Data(string pkcs11Name, ref List<MiddlewareData> myPairs)
        {
            bool retVal = false;
            Pkcs11InteropFactories factories = new Pkcs11InteropFactories();
            // The using blocks dispose each session and then the library when the scan ends or
            // throws.
            using (IPkcs11Library pkcs11Library = factories.Pkcs11LibraryFactory.LoadPkcs11Library(factories, pkcs11Name, AppType.MultiThreaded))
            {
                foreach (var slot in pkcs11Library.GetSlotList(SlotsType.WithTokenPresent))
                {
                    using (ISession session = slot.OpenSession(SessionType.ReadOnly))
                    {
                        List<IObjectAttribute> searchTemplate = new List<IObjectAttribute>();
                        // The template matches only token-resident X.509 certificate objects; only
                        // CKA_VALUE, the DER encoding, is then read from each match.
                        searchTemplate.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_CERTIFICATE));
                        searchTemplate.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_TOKEN, true));
                        searchTemplate.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_CERTIFICATE_TYPE, CKC.CKC_X_509));
                        List<IObjectHandle> certificates = session.FindAllObjects(searchTemplate);
                        if (certificates.Count > 0)
                        {
                            List<CKA> certAttributes = new List<CKA>();
                            certAttributes.Add(CKA.CKA_VALUE);
                            foreach (var cert in certificates)
                            {
                                List<IObjectAttribute> certAttributeValues = session.GetAttributeValue(cert, certAttributes);
                                if (certAttributeValues.Count > 0)
                                {
                                    var cert_x_509 = CertUtils.ToBouncyCastleObject(certAttributeValues[0].GetValueAsByteArray());
                                    // GetKeyUsage returns null when the certificate has no
                                    // key-usage extension, and such certificates are skipped.
                                    bool[] keys = cert_x_509.GetKeyUsage();
                                    bool bKeyFound = false;
                                    if (keys != null && keys.Length > 0)
                                    {
                                        if (keys.Length > 0)
                                        {
                                            // The rule is that digitalSignature must be set and
                                            // bits 2 through 8 must all be clear, while
                                            // nonRepudiation (bit 1) is ignored. For example,
                                            // [true, true, false] is kept and [true, false, true]
                                            // is rejected. Indexes beyond the array length count
                                            // as clear.
                                            if (keys[0])
                                            {
                                                bKeyFound = true;
                                                for (int i = 2;  i <= 8; i++)
                                                {
                                                    if (keys.Length > i)
                                                    {
                                                        if (keys[i])
                                                        {
                                                            bKeyFound = false;
                                                            break;
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                        //keys list
                                        //0 digitalSignature
                                        //1 nonRepudiation
                                        //2 keyEncipherment
                                        //3 dataEncipherment
                                        //4 keyAgreement
                                        //5 keyCertSign
                                        //6 cRLSign
                                        //7 encipherOnly
                                        //8 decipherOnly
                                        if (bKeyFound)//just use them
                                        {
                                            CertificateInfo.X509Name x509_subject_name = CertificateInfo.GetSubjectFields(cert_x_509);
                                            // With no subject fields the certificate is not added,
                                            // even after passing the key-usage check.
                                            if (x509_subject_name != null)
                                            {
                                                string strIssuer_O = string.Empty;
                                                CertificateInfo.X509Name x509_issuer_name = CertificateInfo.GetIssuerFields(cert_x_509);
                                                if (x509_issuer_name != null)
                                                {
                                                    // Stays empty when the issuer has no fields.
                                                    strIssuer_O = x509_issuer_name.GetField("O");
                                                }
                                                var tokenInfo = slot.GetTokenInfo();
                                                string token_label = tokenInfo.Label;
                                                // The serial number has NUL characters removed; the
                                                // label is used as returned.
                                                string serial_number = tokenInfo.SerialNumber.Replace("\0", string.Empty);
                                                var slotInfo = slot.GetSlotInfo();
                                                string slotDesc = slotInfo.SlotDescription;
                                                myPairs.Add(new MiddlewareData
                                                {
                                                    pkcs11Name = pkcs11Name,
                                                    readerName = slotDesc,
                                                    label = token_label,
                                                    serialNumber = serial_number,
                                                    subjectCommonName = x509_subject_name.GetField("CN"),
                                                    issuerOrganization = strIssuer_O,
                                                    base64Certificate = Base64.ToBase64String(cert_x_509.GetEncoded()),
                                                    isCertTimeVaid = cert_x_509.IsValidNow
                                                }) ;
                                                retVal = true;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            return retVal;
        }
        
        /// <summary>
        /// On .NET Framework this attribute lets the catch below also handle corrupted-state
        /// exceptions such as access violations from a native library, instead of letting them end
        /// the process.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        [SecurityCritical]
        public static void getMiddlewareType(ref List<MiddlewareData> myPairs)
        {
            // A failure in one library neither stops the loop nor removes entries that earlier or
            // partly scanned libraries already added, and nothing tells the caller which library
            // failed.
            foreach (string pkcs11Name in Pkcs11Files)
            {
                try
                {
                    getPkcs11Data(pkcs11Name, ref myPairs);
                }
                catch (Exception)
                {
                    continue;
                }
            }
        }
    }
}
