using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace Bridetia.Ralvovik.DeviceConnector.Terminal.ZVT
{
    /// <summary>
    /// Dieser Datentyp wird für die in einem APDU angegebenen Bitmaps verwendet.
    /// </summary>
    public class Bitmap
    {

        /// <summary>
        /// Dieses Member beinhaltet den byte-Code der Bitmap.
        /// </summary>
        [JsonIgnore]
        public byte Number { get; }

        /// <summary>
        /// Dieses Property enthält die Nutzdaten der Bitmap.
        /// </summary>
        [JsonInclude]
        public List<byte> Data { get { return data; } }
        /// <summary>
        /// Stays null until one of the SetData methods runs, so Build and GetBytes need data to be
        /// set first.
        /// </summary>
        private List<byte> data;

        /// <summary>
        /// Dieses Member hält die Länge der Daten in byte. Die Länge der Daten wird über den Konstruktor vorgegeben.
        /// Diese Information wird z.B. für den Empfang von APDU-Daten benötigt.
        /// Bsp.: Es wird "Length = 2" zugewiesen. Bei der Erstellung von Anfragen werden fehlende Stellen mit Nullen aufgefüllt.
        /// D.h.: 
        /// - Eingabe: "SetData(12)" --> Ausgabe: "00 12"
        /// - Eingabe: "SetData(1234)" --> Ausgabe: "12 34"
        /// Enthält dieser Member '0' Länge ist die Länge variabel, d.h. sie wird durch die Eingabe des Setters bestimmt.
        /// </summary>
        [JsonIgnore]
        public int Length;

        /// <summary>
        /// Dieses Byte-Array enthält die build über <c>Build()</c> erstellte, serielle Bitmap die bei Aufruf von <c>GetBytes()</c> zurückgegeben wird.
        /// </summary>
        private byte[] FinalBitmap;

        /// <summary>
        /// Die Daten dieses Member wurden von den SetData-Methoden korrekt gesetzt.
        /// </summary>
        [JsonIgnore]
        public bool isSet;

        /// <summary>
        /// Describes how the value is read back from a response. It does not affect how SetData
        /// pads the payload.
        /// </summary>
        [JsonIgnore]
        public VarType Vartype;

        [JsonIgnore]
        public VarEncoding Encoding;

        /// <summary>
        /// Holds the decoded value of the payload. It is serialized together with Data.
        /// </summary>
        [JsonInclude]
        public object Converted;

        /// <summary>
        /// Dieser Constructor wird besonder bei der Erstellung von Typen der <c>ResponseAPDU</c> verwendet.
        /// </summary>
        public Bitmap() { }

        /// <summary>
        /// Initialisiert eine neue Instanz der <see cref="Bitmap"/> Klasse mit der explizit vorgegebenen Bitmapkennung.
        /// </summary>
        /// <param name="number">Bitmapkennung</param>
        public Bitmap(byte number)
        {
            // Length stays 0 here, so any data set later is taken at its own length with no
            // padding.
            Number = number;
        }

        /// <summary>
        /// Initialisiert eine neue Instanz der <see cref="Bitmap"/> Klasse mit der gewünschten Länge der Nutzdaten dieser Bitmap.
        /// Diese Information ist für die Dekodierung der Daten im <c>ResponseAPDU</c> entscheidend.
        /// </summary>
        /// <param name="number">Bitmapkennung</param>
        /// <param name="length">Länge der Nutzdaten dieser Bitmap</param>
        public Bitmap(byte number, int length)
        {
            // A non-zero length makes SetData(List) pad its input with leading zeros up to this
            // size.
            Number = number;
            Length = length;
        }

        /// <summary>
        /// Length stays 0, so the payload length is variable.
        /// </summary>
        public Bitmap(byte number, VarType vartype)
        {
            Number = number;
            Vartype = vartype;
        }

        /// <summary>
        /// Length stays 0, so the payload length is variable.
        /// </summary>
        public Bitmap(byte number, VarType vartype, VarEncoding encoding)
        {
            Number = number;
            Vartype = vartype;
            Encoding = encoding;
        }

        /// <summary>
        /// Fixed length plus an encoding, for fields that are decoded with a known size.
        /// </summary>
        public Bitmap(byte number, int length, VarEncoding encoding)
        {
            Number = number;
            Length = length;
            Encoding = encoding;
        }

        /// <summary>
        /// Setzt die Daten disses Bitmaps.
        /// Wird für eine feste Länge der Daten dieser Bitmap (length > 0) angegeben,
        /// wird die Länge der Eingabe mit Nullen auf genau diese Länge aufgefüllt.
        /// </summary>
        /// <param name="_data">Eine beliebige Anzahl von Bytes als Liste</param>
        public void SetData(List<byte> _data)
        {
            // Diese Abfrage unterscheidet zwischen fester und variabler Länge der Daten dieser Bitmap
            if (Length != 0)
            {
                // Padding goes at the front, so the value stays right-aligned. For example, Length
                // 2 with input [12] gives [00 12]. Input longer than Length is kept unchanged, not
                // cut.
                for (int i = _data.Count; i < Length; i++)
                {
                    // The caller's list is changed in place and then kept as Data, so the caller
                    // should not reuse it.
                    _data.Insert(0, 0);
                }
            }
            // Stores the same list object that was passed in, not a copy.
            data = _data;
            isSet = true;
        }

        /// <summary>
        /// Single-byte setter. It ignores Length, so no padding is applied even for fixed-length
        /// bitmaps.
        /// </summary>
        public void SetData(byte _data)
        {
            var list = new List<byte>();
            list.Add(_data);
            data = list;
            isSet = true;
        }

        /// <summary>
        /// Setzt die Daten wie von LL-VAR-Bitmaps gefordert.
        /// </summary>
        /// <param name="_data">Daten als Liste - in dieser endet die Länge der Daten mit Index 1 (2.Derzifferige Länge)</param>
        public void SetLLData(List<byte> _data)
        {
            // Setzt die Längeninformation wie von LL-VAR-bitmaps gefordert.
            var size = _data.Count;

            // Each length digit goes into the low nibble of a byte whose high nibble is F. For
            // example, 25 payload bytes give the prefix F2 F5.
            byte lengthDigit = 0xF0;
            // For sizes under 10 the tens digit stays 0, which gives F0.
            if (size > 9)
            {
                lengthDigit |= (byte)((size / 10) % 10);
            }
            // Inserts at the front of the caller's list, so the payload moves back by one byte.
            _data.Insert(0, lengthDigit);

            lengthDigit = 0xF0;
            // An empty list gives the prefix F0 F0.
            if (size > 0)
            {
                lengthDigit |= (byte)(size % 10);
            }
            // Index 1 puts the units digit right after the tens digit.
            _data.Insert(1, lengthDigit);

            // Length should be 0 here, or SetData would add zero padding in front of the F-prefix.
            SetData(_data);
        }

        /// <summary>
        /// Setzt die Daten wie von LLL-VAR-Bitmaps gefordert.
        /// </summary>
        /// <param name="_data">Daten als Liste - in dieser endet die Länge der Daten mit Index 2 (3.Derziffige Länge)</param>
        public void SetLLLData(List<byte> _data)
        {
            // Setzt die Längeninformation wie von LLL-VAR-bitmaps gefordert.
            var size = _data.Count;

            // Three length digits as F-nibbles. For example, 125 bytes give F1 F2 F5, and 40 bytes
            // give F0 F4 F0.
            byte lengthDigit = 0xF0;
            if (size > 99)
            {
                // Only a hundreds digit from 0 to 9 fits into the low nibble.
                lengthDigit |= (byte)((size / 100) % 100);
            }
            _data.Insert(0, lengthDigit);

            lengthDigit = 0xF0;
            if (size > 9)
            {
                lengthDigit |= (byte)((size / 10) % 10);
            }
            _data.Insert(1, lengthDigit);

            lengthDigit = 0xF0;
            if (size > 0)
            {
                lengthDigit |= (byte)(size % 10);
            }
            // The prefix now fills indexes 0 to 2, followed by the payload.
            _data.Insert(2, lengthDigit);

            SetData(_data);
        }

        /// <summary>
        /// The wire form is the bitmap number followed by the raw Data. Any LL or LLL prefix is
        /// already part of Data.
        /// </summary>
        private void Build()
        {
            var bitmap = new List<byte>();
            bitmap.Add(Number);

            bitmap.AddRange(Data);

            FinalBitmap = bitmap.ToArray();
        }

        /// <summary>
        /// Gibt ein Byte-Array zurück, die serialisierte Bitmap.
        /// </summary>
        /// <returns>Erstellte Bitmap als byte[]-Array.</returns>
        public byte[] GetBytes()
        {
            // The array is rebuilt on every call, so changes to Data after an earlier call show
            // up.
            Build();

            return FinalBitmap;
        }

        /// <summary>
        /// Setzt die Länge der Nutzdaten dieser Bitmap anhand des vorgegebenen Transportformats.
        /// Die zwei Parameter <c>firstDigit</c> und <c>secondDigit</c> sind nur die Ziffern (0...9) für die Längeninformation
        /// laut ZVT-Transportformat (z.B. F2 06 00 ... für Bitmap 06 mit der Länge 2 Ziffern und 6 Bytes Länge).
        /// </summary>
        /// <param name="firstDigit">Erste Stelle der Längeninformation (laut Transportformat)</param>
        /// <param name="secondDigit">Zweite Stelle der Längeninformation (laut Transportformat)</param>
        public void SetLengthFromLLVAR(byte firstDigit, byte secondDigit)
        {
            // Keeps only the low nibble, which drops the F marker. For example, F2 and F5 become 2
            // and 5, so Length is 25.
            firstDigit = (byte)(firstDigit % 16);
            secondDigit = (byte)(secondDigit % 16);
            Length = (firstDigit * 10) + secondDigit;
        }

        /// <summary>
        /// Setzt die Länge der Nutzdaten dieser Bitmap anhand des vorgegebenen Transportformats.
        /// Die drei Parameter sind nur die Ziffern (0...9) für die Längeninformation laut
        /// ZVT-Transportformat (z.B. F2 F5 28 ... für Bitmap F5 mit der Länge 3 Ziffern und 40 Bytes Länge).
        /// </summary>
        /// <param name="firstDigit">Erste Stelle der Längeninformation (laut Transportformat)</param>
        /// <param name="secondDigit">Zweite Stelle der Längeninformation (laut Transportformat)</param>
        /// <param name="thirdDigit">Dritte Stelle der Längeninformation (lat Transportformat)</param>
        public void SetLengthFromLLLVAR(byte firstDigit, byte secondDigit, byte thirdDigit)
        {
            // Same low-nibble rule for three digits. For example, F1 F2 F5 gives 1*100 + 2*10 + 5
            // = 125.
            firstDigit = (byte)(firstDigit % 16);
            secondDigit = (byte)(secondDigit % 16);
            thirdDigit = (byte)(thirdDigit % 16);
            Length = (firstDigit * 100) + (secondDigit * 10) + thirdDigit;
        }
    }
}
