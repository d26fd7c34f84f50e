/*
 * Holds the outcome of one terminal command: a success flag, the status-information responses, the
 * receipt lines and any other responses. Every constructor goes through SetData, which also picks
 * FinalStatusInformation as the last status entry. Only the success flag, the receipt lines and
 * the final status are serialized to JSON. The accessors read status values or receipt lines by
 * position.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace Bridetia.Ralvovik.DeviceConnector.Terminal.ZVT
{
    public class Result
    {
        [JsonInclude]
        public bool CommandSuccessfull { get; set; }

        [JsonIgnore]
        public ResponseAPDU[] StatusInformations { get; set; }

        [JsonInclude]
        public ReceiptLine[] ReceiptLines { get; set; }

        [JsonIgnore]
        public ResponseAPDU[] OtherResponses { get; set; }

        [JsonInclude]
        public ResponseAPDU FinalStatusInformation { get; set; }

        public Result(bool commandSuccessfull, ResponseAPDU[] statusInformations, ReceiptLine[] receiptLines, ResponseAPDU[] otherResponses)
        {
            SetData(commandSuccessfull, statusInformations, receiptLines, otherResponses);
        }

        public Result(bool commandSuccessfull, List<ResponseAPDU> statusInformations, List<ReceiptLine> receiptLines, List<ResponseAPDU> otherResponses)
        {
            SetData(commandSuccessfull, statusInformations, receiptLines, otherResponses);
        }

        public Result(bool commandSuccessfull)
        {
            // Empty collections make the accessors safe to call, but GetStatusResult then finds
            // nothing and returns "".
            SetData(commandSuccessfull, new List<ResponseAPDU>(), new List<ReceiptLine>(), new List<ResponseAPDU>());
        }

        public void SetData(bool commandSuccessfull, ResponseAPDU[] statusInformations, ReceiptLine[] receiptLines, ResponseAPDU[] otherResponses)
        {
            CommandSuccessfull = commandSuccessfull;
            StatusInformations = statusInformations;
            ReceiptLines = receiptLines;

            OtherResponses = otherResponses;

            // With no status entries, FinalStatusInformation keeps its earlier value, which is
            // null on a new instance. A null array throws NullReferenceException.
            if (statusInformations.Length > 0)
                FinalStatusInformation = statusInformations.Last();
        }

        public void SetData(bool commandSuccessfull, List<ResponseAPDU> statusInformations, List<ReceiptLine> receiptLines, List<ResponseAPDU> otherResponses)
        {
            // The lists are copied into arrays, so later changes to the caller's lists do not
            // reach this Result.
            SetData(commandSuccessfull, statusInformations.ToArray(), receiptLines.ToArray(), otherResponses.ToArray());
        }

        /// <summary>
        /// The status source is chosen in this order: with no status entries, the last of
        /// OtherResponses is used; otherwise getFirst picks the first or the last status entry. Any
        /// exception, such as both arrays being empty, is logged and turns into "".
        /// </summary>
        public string GetStatusResult(string key, bool getFirst)
        {
            try
            {
                ResponseAPDU selectedInformation;
                if (StatusInformations.Length == 0)
                {
                    selectedInformation = OtherResponses[OtherResponses.Length - 1];
                }
                else if (getFirst)
                    selectedInformation = StatusInformations[0];
                else
                    selectedInformation = StatusInformations[StatusInformations.Length - 1];

                return selectedInformation.GetResultString(key);
            }
            catch (System.Exception e)
            {
                Utilities.Log(e.ToString(), true);
                return "";
            }
        }

        /// <summary>
        /// By default the first status information is used, not the final one.
        /// </summary>
        public string GetStatusResult(string key)
        {
            return GetStatusResult(key, true);
        }

        public string GetReceiptLine(int lineNumber)
        {
            // There is no bounds check, so a line number outside 0 to Length-1 throws
            // IndexOutOfRangeException.
            return ReceiptLines[lineNumber].Text;
        }
        public ReceiptLineType GetReceiptLineMark(int lineNumber)
        {
            return ReceiptLines[lineNumber].Type;
        }

        public int GetNumberOfReceiptLines()
        {
            return ReceiptLines.Length;
        }
    }
}
