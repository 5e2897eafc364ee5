/*
 * Holds one row number together with its data text, and converts both to and from a single row
 * whose first ';'-separated element is the number.
 */
using System;

namespace Belrovik.Sybedor.Communication
{
    public struct CsvData
    {
        private int itemIndex;
        private String data;

        public CsvData(int itemIndex, String data)
        {
            this.itemIndex = itemIndex;
            this.data = data;
        }

        public int ItemIndex
        {
            get { return itemIndex; }
            set { itemIndex = value; }
        }

        public String Data
        {
            get { return data; }
            set { data = value; }
        }

        public String CsvRow
        {
            get { return itemIndex + ";" + data; }

            // The number is the text before the first ';' and Data is everything after it. For
            // "7;ab;c", ItemIndex is 7 and Data is "ab;c". A value with no ';' makes IndexOf
            // return -1, so Substring throws and the row is reported as a bad format.
            set
            {
                try
                {
                    this.itemIndex = Convert.ToInt32(value.Substring(0, value.IndexOf(';')));
                }
                catch (OverflowException)
                {
                    throw new ApplicationException("First element of data is not a row number.");
                }
                catch (FormatException)
                {
                    throw new ApplicationException("First element of data is not a row number.");
                }
                catch (ArgumentOutOfRangeException)
                {
                    throw new ApplicationException("Bad data format.");
                }

                try
                {
                    this.data = value.Substring(value.IndexOf(';') + 1);
                }
                catch (ArgumentOutOfRangeException)
                {
                    throw new ApplicationException("Bad data format.");
                }
            }
        }

        public String[] CsvArray
        {
            get
            {
                // Splits the whole row, so element 0 is the row number, and any ';' inside Data
                // produces extra elements.
                return CsvRow.Split(';');
            }
        }
    }
}
