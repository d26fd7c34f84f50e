using System;
using System.Linq;
using System.Collections.Generic;
using Bridetia.Ralvovik.DeviceConnector.Global;
using Bridetia.Ralvovik.DeviceConnector.Terminal.ZVT.TLV;
using Bridetia.Ralvovik.DeviceConnector.Terminal.IntermediateStatus;

namespace Bridetia.Ralvovik.DeviceConnector.Terminal.ZVT
{
    
    /// <summary>
    /// Diese statische Klasse stellt eine Sammlung von Batch-Kommandos dar, um digitalisierte Infos zusammengesetzter abzusetzen.
    /// </summary>
    public static class Commands
    {
        /// <summary>
        /// Shared by every command and set in the static constructor. Changes here affect all later
        /// calls.
        /// </summary>
        public static Settings settings;
        /// <summary>
        /// These image counters are static and are shared between DisplayImage and
        /// GetImageCommandType. DisplayImage resets them for each image, so concurrent image
        /// transfers would overwrite each other's state.
        /// </summary>
        private static int ImageChunkCount;
        private static int ImageCount;
        private static int CurrentImageCount;
        /// <summary>
        /// Maps intermediate status codes from the terminal to the texts shown to the cashier.
        /// Codes that are missing here are shown as "Terminalstatus unbekannt".
        /// </summary>
        private static Dictionary<byte, string> statusTextMapping;

        /// <summary>
        /// Initialisiert Elemente des <see cref="Commands"/> Klasse
        /// </summary>
        static Commands()
        {
            statusTextMapping = new Dictionary<byte, string>()
            {
                [0x00] = "BZT wartet auf Betragbestätigung",
                [0x01] = "Bitte Anzeigen auf dem PIN-Pad beachten",
                [0x02] = "Bitte Anzeigen auf dem PIN-Pad beachten",
                [0x03] = "Vorgang nicht möglich",
                [0x04] = "BZT wartet auf Antwort vom FEP",
                [0x05] = "BZT sendet Autostorno",
                [0x06] = "BZT sendet Nachbuchungen",
                [0x07] = "Karte nicht zugelassen",
                [0x08] = "Karte unbekannt / undefiniert",
                [0x09] = "Karte verfallen",
                [0x0A] = "Karte einstecken",
                [0x0B] = "Bitte Karte entnehmen!",
                [0x0C] = "Karte nicht lesbar",
                [0x0D] = "Vorgang abgebrochen",
                [0x0E] = "Vorgang wird bearbeitet bitte warten...",
                [0x0F] = "BZT leitet einen automatischen Kassenab-schluss ein",
                [0x10] = "Karte ungültig",
                [0x11] = "Guthabenanzeige",
                [0x12] = "Systemfehler",
                [0x13] = "Zahlung nicht möglich",
                [0x14] = "Guthaben nicht ausreichend",
                [0x15] = "Geheimzahl falsch",
                [0x16] = "Limit nicht ausreichend",
                [0x17] = "Bitte warten...",
                [0x18] = "Geheimzahl zu oft falsch",
                [0x19] = "Kartendaten falsch",
                [0x1A] = "Servicemodus",
                [0x1B] = "Autorisierung erfolgt. Bitte tanken",
                [0x1C] = "Zahlung erfolgt. Bitte Ware entnehmen",
                [0x1D] = "Autorisierung nicht möglich",
                [0x26] = "BZT wartet auf Eingabe der Mobilfunk-nummer",
                [0x27] = "BZT wartet auf Wiederholung der Mobil-funknummer",
                [0x28] = "Währungsauswahl, bitte warten...",
                [0x29] = "Sprachauswahl, bitte warten...",
                [0x2A] = "Zum Laden Karte einstecken",
                [0x2B] = "Offline-Notbetrieb, bitte warten",
                [0x2C] = "Auswahl Debit/Kredit, bitte warten",
                //Diese Statusinfos kommen von Ingenico
                [0x41] = "Bitte Anzeigen auf dem PIN-Pad beachten\nBitte Karte entnehmen!",
                [0x42] = "Bitte Anzeigen auf dem PIN-Pad beachten\nBitte Karte entnehmen!",
                [0x43] = "Vorgang nicht möglich\nBitte Karte entnehmen!",
                [0x44] = "BZT wartet auf Antwort vom FEP\nBitte Karte entnehmen!",
                [0x45] = "BZT sendet Autostorno\nBitte Karte entnehmen!",
                [0x46] = "BZT sendet Nachbuchungen\nBitte Karte entnehmen!",
                [0x47] = "Karte nicht zugelassen\nBitte Karte entnehmen!",
                [0x48] = "Karte unbekannt / undefiniert\nBitte Karte entnehmen!",
                [0x49] = "Karte verfallen\nBitte Karte entnehmen!",
                [0x4B] = "Bitte Karte entnehmen!",
                [0x4C] = "Karte nicht lesbar\nBitte Karte entnehmen!",
                [0x4D] = "Vorgang abgebrochen\nBitte Karte entnehmen!",
                [0x4E] = "Vorgang wird bearbeitet bitte warten...\nBitte Karte entnehmen!",
                [0x4F] = "BZT leitet einen automatischen Kassenab-schluss ein\nBitte Karte entnehmen!",
                [0x50] = "Karte ungültig\nBitte Karte entnehmen!",
                [0x51] = "Guthabenanzeige\nBitte Karte entnehmen!",
                [0x52] = "Systemfehler\nBitte Karte entnehmen!",
                [0x53] = "Zahlung nicht möglich\nBitte Karte entnehmen!",
                [0x54] = "Guthaben nicht ausreichend\nBitte Karte entnehmen!",
                [0x55] = "Geheimzahl falsch\nBitte Karte entnehmen!",
                [0x56] = "Limit nicht ausreichend\nBitte Karte entnehmen!",
                [0x57] = "Bitte warten...\nBitte Karte entnehmen!",
                [0x58] = "Geheimzahl zu oft falsch\nBitte Karte entnehmen!",
                [0x59] = "Kartendaten falsch\nBitte Karte entnehmen!",
                [0x5A] = "Servicemodus\nBitte Karte entnehmen!",
                [0x5B] = "Autorisierung erfolgt. Bitte tanken\nBitte Karte entnehmen!",
                [0x5C] = "Zahlung erfolgt. Bitte Ware entnehmen\nBitte Karte entnehmen!",
                [0x5D] = "Autorisierung nicht möglich\nBitte Karte entnehmen!",
                [0x66] = "BZT wartet auf Eingabe der Mobilfunk-nummer\nBitte Karte entnehmen!",
                [0x67] = "BZT wartet auf Wiederholung der Mobil-funknummer\nBitte Karte entnehmen!",
                [0x68] = "BZT hat Einstecken der Kundenkarte er-kannt",
                [0x69] = "Bitte DCC auswählen",
                [0xC7] = "BZT wartet auf Eingabe des Kilometer-stands",
                [0xC8] = "BZT wartet auf Kassierer",
                [0xC9] = "BZT leitet eine automatische Diagnose ein",
                [0xCA] = "BZT leitet eine automatische Initialisierung ein",
                [0xCB] = "Händlerjournal voll",
                [0xCC] = "Lastschrift nicht möglich, PIN notwendig",
                [0xD2] = "DFÜ-Verbindung wird hergestellt",
                [0xD3] = "DFÜ-Verbindung besteht",
                [0xE0] = "BZT wartet auf Anwendungsauswahl",
                [0xE1] = "BZT wartet auf Sprachauswahl",
                [0xE2] = "BZT fordert auf, die Reinungskarte zu be-nutzen",
                [0xF1] = "Offline",
                [0xF2] = "Online",
                [0xF3] = "Offline-Transaktion",
            };

            // AckTimeout is used for the short wait after sending. FrameTimeout is used while the
            // terminal may still be waiting for the cardholder.
            settings = new Settings { AckTimeout = 5000, FrameTimeout = 80000 };
        }

        /// <summary>
        /// Führt ein ZVT-Kommando aus, beliebiges Kommando kann täte an dieses Kommando übergeben werden. Ablauf innerhalb gekapselt.
        /// </summary>
        /// <param name="apdu">Das zu sendende Kommando als gültiges APDU Objekt</param>
        /// <returns>Liefert ein Command-Result zurück, mit folgenden Properties:
        /// <list type="bullet">
        /// <item>
        ///     CommandSuccessfull - Information zum Erfolg des Kommandos (Bool)
        /// </item>
        /// <item>
        ///     StatusInformation - Array der StatusInformations des Terminals (APDU Array)
        /// </item>
        /// <item>
        ///     ReceiptLines - Array mit allen Zeilen der aus allen Empfangenen Receiptdaten extrahierten Bondatenzeilen (String-Array)
        /// </item>
        /// </list>
        /// </returns>
        public static Result Command(APDU apdu)
        {
            // Collects StatusInformation and SignatureStatusInformation. The catch block checks
            // these for a success result code.
            List<ResponseAPDU> statusinfos = new List<ResponseAPDU>();
            Receipt receipt = new Receipt();
            // Responses that are not handled here are passed on to the caller, such as
            // intermediate status and image acknowledgements.
            List<ResponseAPDU> handoverable = new List<ResponseAPDU>();
            IntermediateStatusHandling intStatHandling = null;
            Connection connection = null;

            try
            {
                if (IntermediateStatusWindow.settings.ShowIntermediateStatus)
                {
                    // Erstellt die Zwischenstatus-Anzeige
                    intStatHandling = new IntermediateStatusHandling();
                }

                Utilities.Log("Command gestartet: " + Utilities.BytesToHexString(apdu.GetClass()) + "-" + Utilities.BytesToHexString(apdu.GetInstr()), false, true);

                // A new connection is opened for every command and closed after the final
                // response.
                connection = new Connection(settings);

                // Only a short wait is needed for the acknowledgement of the command that was just
                // sent.
                connection.SetTimeout(settings.AckTimeout);

                connection.Send(apdu);

                bool result = true;

                ResponseAPDU responseAPDU;
                // The loop reads frames until the command's FinalResponse arrives, a NegativeACK
                // or Abort comes in, or a cancellation is requested.
                do
                {
                    // Abbruch, wenn ein Abbruch angefordert wurde
                    if (Global.ConnectionStatus.IsCancellationRequested())
                    {
                        // A cancellation before receiving ends the loop without sending anything
                        // back, and the command counts as failed.
                        result = false;
                        break;
                    }

                    // Bei manchen Abfragen auf eine Eingabe des Benutzers am Terminal warten
                    if (apdu.UseCompletionTimeoutForReceive)
                    {
                        // The longer FrameTimeout is used only for this one receive, then the
                        // short timeout is restored.
                        connection.SetTimeout(settings.FrameTimeout);

                        // Je nachdem wie lange der Benutzer braucht kann die Antwort später kommen
                        responseAPDU = connection.Receive();

                        connection.SetTimeout(settings.AckTimeout);
                    }
                    else
                    {
                        responseAPDU = connection.Receive();
                    }

                    // Manchmal muss der Abbruch genau hier pasieren, sonst kann das Terminal in
                    // einen Fehlerzustand kommen
                    if (Global.ConnectionStatus.IsCancellationRequested())
                    {
                        // Answers the frame that was just received with a negative acknowledge
                        // instead of a positive one, so the terminal ends the transaction.
                        connection.Send(new NegativeAcknowledgeAPDU(0x66));
                        result = false;
                        break;
                    }

                    // Keine Antwort auf ACK, siehe 3.1.4 (Seite 38)
                    if (responseAPDU.CommandType != CommandType.PositiveACK && responseAPDU.CommandType != CommandType.SignatureStatusInformation)
                    {
                        // Every frame gets an ACK except the terminal's own ACK and
                        // SignatureStatusInformation. Acknowledging an ACK would start an extra
                        // exchange.
                        connection.Send(new AcknowledgeAPDU());
                    }

                    // Later frames may be delayed by the cardholder, so the long timeout applies
                    // from here on.
                    connection.SetTimeout(settings.FrameTimeout);

                    switch (responseAPDU.CommandType)
                    {
                        case CommandType.IntermediateStatusInformation:
                            // Datenhaltung für die anzuzeigenden Zwischenstatus
                            handoverable.Add(responseAPDU);

                            if (IntermediateStatusWindow.settings.ShowIntermediateStatus && intStatHandling != null)
                            {
                                string intermediateStatusText = null;
                                // The status code is looked up here. The cashier sees a fallback
                                // text, and the code is logged, when the code has no entry.
                                if (statusTextMapping.ContainsKey(responseAPDU.IntermediateStatusCode))
                                {
                                    intermediateStatusText = statusTextMapping[responseAPDU.IntermediateStatusCode];
                                }
                                else
                                {
                                    intermediateStatusText = "Terminalstatus unbekannt";
                                    Utilities.Log("Keinen zugehörigen Text zum Zwischenstatuscode " + responseAPDU.IntermediateStatusCode.ToString() + " gefunden", false, true);
                                }
                                intStatHandling.ShowIntermediateStatusInfo(intermediateStatusText);
                            }
                            break;
                        case CommandType.StatusInformation:
                            statusinfos.Add(responseAPDU);
                            break;
                        case CommandType.PrintLine:
                            receipt.Add(new ReceiptLine(responseAPDU));
                            break;
                        case CommandType.PrintTextblock:
                            receipt.ProcessFromTLVContainer(responseAPDU.TLVData);
                            break;
                        case CommandType.SignatureStatusInformation:
                            statusinfos.Add(responseAPDU);
                            break;
                        case CommandType.HasMoreImages:
                        case CommandType.LastImage:
                            handoverable.Add(responseAPDU);
                            break;
                        case CommandType.NegativeACK:
                        case CommandType.Abort:
                            Utilities.Log("Transaktion wurde nicht erfolgreich abgeschlossen. Terminal antwortete mit: " + responseAPDU.CommandType.ToString(), false, true);
                            // Setting result to false stops the loop even though FinalResponse
                            // never arrived.
                            result = false;
                            break;
                        default:
                            handoverable.Add(responseAPDU);
                            break;
                    }
                }
                while (result && responseAPDU.CommandType != apdu.FinalResponse);

                // Not reached when Receive or Send throws; the catch block closes the connection
                // then.
                connection.Close();

                if (IntermediateStatusWindow.settings.ShowIntermediateStatus && intStatHandling != null)
                {
                    intStatHandling.CloseWindow();
                }

                return new Result(result, statusinfos, receipt.ReceiptLines, handoverable);
            }
            catch (Exception e)
            {
                Utilities.Log(e);
                connection?.Close();

                if (IntermediateStatusWindow.settings.ShowIntermediateStatus && intStatHandling != null)
                {
                    intStatHandling.CloseWindow();
                }

                // After an exception, a StatusInformation with result code 00 still counts as
                // success, because the terminal has already authorized. The collected data is then
                // returned as if nothing had failed.
                bool success = false;
                foreach (ResponseAPDU apd in statusinfos)
                {
                    // Prüfen ob die Transaktion trotz Fehler erfolgreich ist
                    if (apd.CommandType == CommandType.StatusInformation && apd.Bitmaps["ResultCode"].Data[0] == 0x00)
                    {
                        // Die zahlungsautorisierung im Terminal war erfolgreich, die Daten wurden am PC aber nicht richtig empfangen
                        success = true;
                        Utilities.Log("Transaktion erfolgreich trotz Fehler. StatusInformation wurde bereits empfangen.", false, true);
                    }
                }

                if (success)
                {
                    return new Result(success, statusinfos, receipt.ReceiptLines, handoverable);
                }
                else
                {
                    // Failure without any collected status or receipt data.
                    return new Result(false);
                }
            }
        }

        /// <summary>
        /// Autorisiert eine Zahlung
        /// </summary>
        /// <param name="amount">Anzuzeigender Betrag auf der Customer-Card in Cent (19,99 EUR => 1999)</param>
        /// <param name="paymenttype">Definiert den Zahlungstyp (debit / credit)</param>
        /// <param name="cardTypePreset">Standard-Kartenart (null = Terminal fragt Kartenart ab)</param>
        /// <param name="additionalData">Zusätzliche binäre Daten (null = nichts zu senden)</param>
        /// <param name="transactionId">Transaktions-ID</param>
        /// <returns>Liefert ein entsprechendes <see cref="Result"/> Objekt zurück.</returns>
        public static Result Authorization(int amount, PaymentType paymenttype, string cardTypePreset = null, string additionalData = null, string transactionId = null)
        {
            // Empty strings skip the card data block, so the terminal reads the card itself.
            return Authorization(amount, paymenttype, string.Empty, string.Empty, string.Empty, cardTypePreset, additionalData, transactionId);
        }

        /// <summary>
        /// Autorisiert eine Zahlung.
        /// </summary>
        /// <param name="amount">Anzuzeigender Betrag auf der Customer-Card in Cent (19,99 EUR => 1999)</param>
        /// <param name="paymenttype">Definiert den Zahlungstyp (debit / credit)</param>
        /// <param name="cardNumber">Kartennummer (ASCII ohne Null-Terminierung, linksbündig, nicht belegte Stellen = 0x00, bei Debit/Credit: 19 Stellen)</param>
        /// <param name="cvv">Prüfziffer</param>
        /// <param name="expiryDate">Gültigkeitsdatum (YYMM)</param>
        /// <param name="cardTypePreset">Standard-Kartenart (null = Terminal fragt Kartenart ab)</param>
        /// <param name="additionalData">Zusätzliche binäre Daten (null = nichts zu senden)</param>
        /// <param name="transactionId">Transaktions-ID</param>
        /// <returns>Liefert ein entsprechendes <see cref="Result"/> Objekt zurück.</returns>
        public static Result Authorization(int amount, PaymentType paymenttype, string cardNumber, string cvv, string expiryDate, string cardTypePreset = null, string additionalData = null, string transactionId = null)
        {
            // Authorization-Kommando vorbereiten
            var apdu = new AuthorizationAPDU(amount, paymenttype, settings);

            // Zahlungsinformation setzen
            if (!string.IsNullOrEmpty(cardNumber))
            {
                // The hex string is packed two digits per byte. An odd-length number gets a
                // trailing F, so "12345" becomes "12345F", which is 3 bytes.
                if (cardNumber.Length % 2 != 0)
                {
                    cardNumber += "F";
                }
                // The LL prefix counts packed bytes, not digits.
                apdu.Bitmaps["CardNumber"].SetLLData(Utilities.HexStringToBytes(cardNumber));
                if (!string.IsNullOrEmpty(cvv))
                {
                    // The CVV is filled to 4 hex digits, so "123" becomes "123F", which is 2
                    // bytes.
                    while (cvv.Length < 4)
                    {
                        cvv += "F";
                    }
                    apdu.Bitmaps["CVVCVC"].SetData(Utilities.HexStringToBytes(cvv));
                }
                // Card data fields are only set when a card number is given. A cvv or expiry date
                // without a card number is ignored.
                if (!string.IsNullOrEmpty(expiryDate))
                {
                    apdu.Bitmaps["ExpiryDate"].SetData(Utilities.HexStringToBytes(expiryDate));
                }
            }

            // The preset card type and the transaction ID can both end up in this buffer. It forms
            // a single TLV container bitmap.
            var tlvBytes = new List<byte>();

            // Kartenart vorgeben
            if (!string.IsNullOrEmpty(cardTypePreset) && int.TryParse(cardTypePreset, out int cardTypePresetInt) && cardTypePresetInt > 0)
            {
                // Card types from 1 to 255 fit into bitmap CardType directly. Larger values use
                // the marker FF and are sent with tag 41 in the TLV container.
                if (cardTypePresetInt > 255)
                {
                    // CardType falls größer als 255 im Special TLV-Container setzen (in Bitmap 06 ist nur ein aktuell nie verwendeter, reservierter Byte vorgesehen für den CardType).
                    apdu.Bitmaps["CardType"].SetData(0xFF);
                    var tlvCont = new TLVContainer();
                    tlvCont.AddPrimitive(new byte[] { 0x41 }, ConvertIntegerHelper.GetBigEndianBytes(cardTypePresetInt, true));
                    // Rueckgabewert von GetBytes() kann nicht direkt verwendet werden, da hier im TLVContainer-Rueckgabe auch tag mit drin ist
                    tlvBytes.AddRange(tlvCont.GetBytes().Skip(1));
                }
                else
                {
                    apdu.Bitmaps["CardType"].SetData((byte)cardTypePresetInt);
                }
            }

            // Zusätzliche Daten setzen
            if (!string.IsNullOrEmpty(additionalData))
            {
                // additionalData must be an even-length hex string. It is sent with an LLL length
                // prefix.
                apdu.Bitmaps["AdditionalData"].SetLLLData(Utilities.HexStringToBytes(additionalData));
            }

            // Transaktions-ID setzen
            if (transactionId != null)
            {
                var tlvCont = new TLVContainer();
                tlvCont.AddPrimitive("1F1F", transactionId);
                // Rueckgabewert von GetBytes() kann nicht direkt verwendet werden, da hier im TLVContainer-Rueckgabe auch tag mit drin ist
                tlvBytes.AddRange(tlvCont.GetBytes().Skip(1));
            }

            // The TLV bitmap is set only when at least one entry was added, so an empty container
            // is never sent.
            if (tlvBytes != null && tlvBytes.Count > 0)
            {
                apdu.Bitmaps["TLVContainer"].SetData(tlvBytes);
            }

            // Authorization-Command ausführen
            return Command(apdu);
        }

        /// <summary>
        /// Führt die Registrierung des Kassensystems am Terminal aus.
        /// </summary>
        /// <returns>Liefert ein entsprechendes <see cref="Result"/> Objekt zurück.</returns>
        public static Result Login()
        {
            return Command(new RegistrationAPDU(settings));
        }

        /// <summary>
        /// Führt die Abmeldung des Kassensystems am Terminal aus.
        /// </summary>
        /// <returns>Liefert ein entsprechendes <see cref="Result"/> Objekt zurück.</returns>
        public static Result Logoff()
        {
            // Log-off is complete once the terminal acknowledges it. No status information is
            // awaited.
            var logoffApdu = new APDU(0x06, 0x02)
            {
                FinalResponse = CommandType.PositiveACK
            };

            return Command(logoffApdu);
        }

        /// <summary>
        /// Führt eine Gutschrift im Terminal aus.
        /// </summary>
        /// <param name="amount">Anzuzeigender Betrag auf der Customer-Card in Cent (19,99 EUR => 1999)</param>
        /// <param name="additionalData">Zusätzliche binäre Daten (null = nichts zu senden)</param>
        /// <param name="transactionId">Transaktions-ID</param>
        /// <returns>Liefert ein entsprechendes <see cref="Result"/> Objekt zurück.</returns>
        public static Result Refund(int amount, string additionalData = null, string transactionId = null)
        {
            // Refund-Kommando vorbereiten
            var apdu = new RefundAPDU(settings.Password, amount);

            // Zusätzliche Daten setzen
            if (!string.IsNullOrEmpty(additionalData))
            {
                apdu.Bitmaps["AdditionalData"].SetLLLData(Utilities.HexStringToBytes(additionalData));
            }

            // Transaktions-ID setzen
            if (transactionId != null)
            {
                var tlvCont = new TLVContainer();
                tlvCont.AddPrimitive("1F1F", transactionId);
                // Rueckgabewert von GetBytes() kann nicht direkt verwendet werden, da hier im TLVContainer-Rueckgabe auch tag mit drin ist
                apdu.Bitmaps["TLVContainer"].SetData(tlvCont.GetBytes().Skip(1).ToList());
            }

            // Refund-Command ausführen
            return Command(apdu);
        }

        /// <summary>
        /// Führt einen Betragsreversal im Terminal aus.
        /// </summary>
        /// <param name="receiptNo">Kassenbelegnummer</param>
        /// <param name="additionalData">Zusätzliche binäre Daten (null = nichts zu senden)</param>
        /// <param name="transactionId">Transaktions-ID</param>
        /// <returns>Liefert ein entsprechendes <see cref="Result"/> Objekt zurück.</returns>
        public static Result Reversal(int receiptNo, string additionalData = null, string transactionId = null)
        {
            // Reversal-Kommando vorbereiten
            var apdu = new ReversalAPDU(receiptNo, settings.Password);

            // Zusätzliche Daten setzen
            if (!string.IsNullOrEmpty(additionalData))
            {
                apdu.Bitmaps["AdditionalData"].SetLLLData(Utilities.HexStringToBytes(additionalData));
            }

            // Transaktions-ID setzen
            if (transactionId != null)
            {
                var tlvCont = new TLVContainer();
                tlvCont.AddPrimitive("1F1F", transactionId);
                // Rueckgabewert von GetBytes() kann nicht direkt verwendet werden, da hier im TLVContainer-Rueckgabe auch tag mit drin ist
                apdu.Bitmaps["TLVContainer"].SetData(tlvCont.GetBytes().Skip(1).ToList());
            }

            // Reversal-Command ausführen
            return Command(apdu);
        }

        /// <summary>
        /// Erstellt einen Tagesabschluss (Terminal-Konfiguration + Umsatzaufstellung)
        /// </summary>
        /// <param name="transactionId">Transaktions-ID</param>
        /// <returns>Liefert ein entsprechendes <see cref="Result"/> Objekt zurück.</returns>
        public static Result EndOfDay(string transactionId = null)
        {
            // EndOfDay-Kommando vorbereiten
            var apdu = new EndOfDayAPDU(settings);

            // Transaktions-ID setzen
            if (transactionId != null)
            {
                var tlvCont = new TLVContainer();
                tlvCont.AddPrimitive("1F1F", transactionId);
                // Rueckgabewert von GetBytes() kann nicht direkt verwendet werden, da hier im TLVContainer-Rueckgabe auch tag mit drin ist
                apdu.Bitmaps["TLVContainer"].SetData(tlvCont.GetBytes().Skip(1).ToList());
            }

            // EndOfDay-Command ausführen
            return Command(apdu);
        }

        /// <summary>
        /// Wiederholt einen bestimmten Zahlungsbeleg
        /// </summary>
        /// <param name="receiptNo">Kassenbelegnummer</param>
        /// <returns>Liefert ein entsprechendes <see cref="Result"/> Objekt zurück.</returns>
        public static Result RepeatSelectedReceipt(int receiptNo)
        {
            // RepeatSelectedReceipt-Kommando vorbereiten
            var apdu = new APDU(0x06, 0x12);
            var data = new List<byte>();

            // Password (BCD kodiert)
            data.AddRange(Utilities.HexStringToBytes(settings.Password));

            // receiptNo (BCD kodiert)
            var bcdReceiptNo = Utilities.IntToBCD(receiptNo);
            // The receipt number is forced to exactly two BCD bytes, which is four digits. Higher
            // bytes are dropped and missing ones are filled with 00.
            while (bcdReceiptNo.Count != 2)
            {
                if (bcdReceiptNo.Count > 2)
                {
                    bcdReceiptNo.RemoveAt(0);
                }
                else
                {
                    bcdReceiptNo.Insert(0, 0x00);
                }
            }
            data.AddRange(bcdReceiptNo);

            // Kommando-Datenblock setzen und RepeatSelectedReceipt-Command ausführen
            apdu.SetDataBlock(data.ToArray());
            return Command(apdu);
        }

        /// <summary>
        /// Wiederholt einen auszuwählenden Zahlungsbeleg
        /// </summary>
        /// <param name="receiptType">Belegtyp der wiederholt werden soll</param>
        /// <returns>Liefert ein entsprechendes <see cref="Result"/> Objekt zurück.</returns>
        public static Result RepeatReceipt(int receiptType)
        {
            // Only receipt types 1, 4 and 6 work without a receipt number. Any other value throws
            // before anything is sent.
            switch (receiptType)
            {
                // Belegtyp erfordert keine Belegnummer E1 06 20 00 00 (03 06 0D TLV-Container 0F 06 00)
                case 0x01:  // 1 = letzter Beleg
                case 0x04:  // 4 = letzter Autorisierungsbeleg
                case 0x06:  // 6 = letzter Nachschlüsselbeleg
                    var apdu = new APDU();
                    var data = new List<byte>();
                    // These three leading bytes precede the TLV container in the data block.
                    data.AddRange(new byte[] { 0x00, 0x00, 0x00 });
                    // Nur wenn receiptType > 0 ist muss der TLV angehängt werden
                    TLVContainer cont = new TLVContainer();
                    // This is always true for the three accepted types, so tag 1F01 is always
                    // sent.
                    if (receiptType != 0x00)
                    {
                        cont.AddPrimitive(new byte[] { 0x1F, 0x01 }, new byte[] { (byte)receiptType });
                    }
                    data.AddRange(cont.GetBytes());
                    apdu.SetClass(0x06);
                    apdu.SetInstr(0x20);
                    apdu.SetDataBlock(data.ToArray());
                    return Command(apdu);

                // Belegtyp erfordert Belegnummer
                default:
                    // Belegtyp kann mit dieser Bitmap nicht verwendet werden
                    throw new Exception("Belegtyp " + receiptType + " kann nicht ohne Belegnummer verwendet werden");
            }            
        }

        /// <summary>
        /// A call without arguments binds to this overload, which sends no diagnosis type.
        /// </summary>
        public static Result Diagnosis()
        {
            return Command(new APDU(0x06, 0x70));
        }

        /// <summary>
        /// Führt die Diagnose des Terminals aus
        /// </summary>
        /// <param name="diagnosisType">Spezifiziert die Art der durchzuführenden Diagnose</param>
        /// <returns>Liefert ein entsprechendes <see cref="Result"/> Objekt zurück.</returns>
        public static Result Diagnosis(int diagnosisType = 0)
        {
            var apdu = new APDU(0x06, 0x70);

            // Only types 1 to 5 are sent as tag 27. Any other value gives a plain diagnosis
            // command.
            if (diagnosisType > 0x00 && diagnosisType <= 0x05)
            {
                // 27 label: DiagnosisType, length: 1
                var cont = new TLVContainer();
                cont.AddPrimitive(new byte[] { 0x27 }, new byte[] { (byte)diagnosisType });
                apdu.SetDataBlock(cont.GetBytes());
            }

            return Command(apdu);
        }

        public static Result DisplayImage(string base64, int fileType, int duration, bool withSignature)
        {
            Result res = null;

            // Wenn kein Image vorhanden ist, wird nur der Signatur-String abgefragt.
            if (string.IsNullOrEmpty(base64))
            {
                // With no image, one command is sent that only asks for the signature.
                return Command(new DisplayImageAPDU(withSignature));
            }

            base64 = Utilities.ConvertDataUrlToBase64(base64);
            var rawImageData = Convert.FromBase64String(base64);
            ImageChunkCount = 0;
            ImageCount = 0;
            CurrentImageCount = 0;
            // 500 bytes of each APDU are reserved for the other tags, and the rest carries image
            // data.
            int paramLen = 500;
            int maxAPDULen = APDU.GetMaxLength() - paramLen;
            int totalImgLength;
            // Das Ingenicoprotokoll verlangt für die Länge des Gesamtbildes die Anzahl der Byte des Bildes in Binärform.
            // Der Einfachheit halber wird bei allen anderen Terminals die Länge des Base64-Strings verwendet.
            if (settings.TerminalType == TerminalType.Ingenico)
            {
                // The size counts raw image bytes for Ingenico and base64 characters for all other
                // terminals. This choice also sets the chunk count.
                totalImgLength = rawImageData.Length;
            }
            else
            {
                totalImgLength = base64.Length;
            }

            // Kann die Übertragungslänge des Bildes in einem einzigen Befehl stattfinden oder muss es in einzelne Blöcke zergliedert werden?
            int imgChunkCount = (int)Math.Ceiling((decimal)totalImgLength / maxAPDULen);
            int totalSentImgLen = 0;
            int imgChunkIndex = 0;
            string data = null;
            var rawImageDataSent = new byte[rawImageData.Length];
            // Falls die Anzahl der Bildblöcke mehr als 1 ist, muss jeder Bildblock einzeln geschickt werden
            // Sonst ist die Anzahl der Bildblöcke 1, und der Bildblock kann als einzeln geschickt werden
            while (totalSentImgLen < totalImgLength && (res == null || res.CommandSuccessfull))
            {
                var apdu = new DisplayImageAPDU(withSignature);
                apdu.SetImageId(0);
                // Bestimmte Tags dürfen nur einmal verschickt werden, daher im ersten Durchlauf die Tags einrichten
                if (imgChunkIndex == 0)
                {
                    // Size, duration, MIME type, encoding and image count go only into the first
                    // chunk.
                    apdu.SetImageSize(totalImgLength);
                    apdu.SetDisplayDuration(duration);
                    apdu.SetImageMime(fileType);
                    if (settings.TerminalType == TerminalType.Ingenico)
                    {
                        // Encoding 1 goes with raw bytes for Ingenico. Encoding 2 goes with base64
                        // text for all other terminals.
                        apdu.SetImageEncoding(1);
                    }
                    else
                    {
                        apdu.SetImageEncoding(2);
                    }
                    // Wenn eine Signatur angefordert wird, muss ImageCount immer auf '1' gesetzt werden
                    if (withSignature)
                    {
                        apdu.SetImageCount(1);
                    }
                }
                // Falls die Anzahl der Bildblöcke mehr als 1 ist, muss die APDUs für das mehrteilige Anzeigen eines Bildes zusammengesetzt werden
                // Siehe DisplayImage-Dokumentation PT ZVT Seite 239
                if (imgChunkCount > 1)
                {

                    if (imgChunkIndex == 0)
                    {
                        // The chunk count is sent once. Every chunk carries its running index,
                        // starting at 0.
                        apdu.SetChunkCount(imgChunkCount);
                    }
                    apdu.SetChunkIndex(imgChunkIndex++);
                    // The last chunk takes whatever is left. With a signature, only the last chunk
                    // waits for the LastImage response.
                    if (totalSentImgLen + maxAPDULen > totalImgLength)
                    {
                        data = base64.Substring(totalSentImgLen);
                        // An Ingenico chunk carries only its own raw bytes. Skip and Take stay
                        // within the raw data, which is shorter than the base64 text that other
                        // terminals count.
                        rawImageDataSent = rawImageData.Skip(totalSentImgLen).ToArray();
                        if (withSignature)
                        {
                            apdu.FinalResponse = CommandType.LastImage;
                        }
                    }
                    else
                    {
                        data = base64.Substring(totalSentImgLen, maxAPDULen);
                        rawImageDataSent = rawImageData.Skip(totalSentImgLen).Take(maxAPDULen).ToArray();
                    }
                }
                // Geht das Bild in diese eine APDU rein ...
                else
                {
                    data = base64;
                    Array.Copy(rawImageData, rawImageDataSent, rawImageData.Length);
                    if (withSignature)
                    {
                        apdu.FinalResponse = CommandType.LastImage;
                    }
                }
                if (settings.TerminalType == TerminalType.Ingenico)
                {
                    apdu.SetImageData(rawImageDataSent);
                }
                else
                {
                    apdu.SetImageData(data);
                }
                res = Command(apdu);

                // Progress is counted in base64 characters, so totalImgLength and totalSentImgLen
                // use the same unit only for non-Ingenico terminals.
                totalSentImgLen += data.Length;
            }
            return res;
        }

        /// <summary>
        /// Sorts an ACK from an image transfer into LastImage or HasMoreImages, using the static
        /// counters. It returns true only for those types when a TLVContainer bitmap is present.
        /// </summary>
        public static bool GetImageCommandType(ResponseAPDU apdu, out CommandType type)
        {
            type = CommandType.PositiveACK;
            if (apdu.CommandType == CommandType.PositiveACK)
            {
                if (apdu.Bitmaps.ContainsKey("ChunkCount") && apdu.Bitmaps["ChunkCount"].Data != null)
                {
                    // Chunk counting takes priority. Ingenico image counting is used only when no
                    // ChunkCount is present.
                    ImageChunkCount = apdu.GetResultInt("ChunkCount");
                }
                else if (settings.TerminalType == TerminalType.Ingenico && apdu.Bitmaps.ContainsKey("ImageCount") && apdu.Bitmaps["ImageCount"].Data != null)
                {
                    ImageCount = apdu.GetResultInt("ImageCount");
                }
                if (ImageChunkCount > 0 && apdu.Bitmaps.ContainsKey("ChunkIndex") && apdu.Bitmaps["ChunkIndex"].Data != null)
                {
                    int chunkIndex = apdu.GetResultInt("ChunkIndex");
                    // Indexes start at 0. For example, with 3 chunks, index 2 is the last one and
                    // indexes 0 and 1 mean more follow.
                    if (chunkIndex == ImageChunkCount - 1)
                    {
                        type = CommandType.LastImage;
                    }
                    else if (chunkIndex < ImageChunkCount)
                    {
                        type = CommandType.HasMoreImages;
                    }
                    return type != CommandType.PositiveACK
                        && apdu.Bitmaps.ContainsKey("TLVContainer")
                        && apdu.Bitmaps["TLVContainer"] != null;
                }
                else if (settings.TerminalType == TerminalType.Ingenico && ImageCount > 0)
                {
                    if (apdu.Bitmaps.ContainsKey("TLVContainer")
                        && apdu.Bitmaps["TLVContainer"] != null)
                    {
                        // Only ACKs that carry a TLV container count as a received image.
                        CurrentImageCount++;
                    }
                    if (CurrentImageCount == ImageCount)
                    {
                        type = CommandType.LastImage;
                    }
                    else if (CurrentImageCount < ImageCount)
                    {
                        type = CommandType.HasMoreImages;
                    }
                    return type != CommandType.PositiveACK
                        && apdu.Bitmaps.ContainsKey("TLVContainer")
                        && apdu.Bitmaps["TLVContainer"] != null;
                }
            }
            return false;
        }
    }

}
