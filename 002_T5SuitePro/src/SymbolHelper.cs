/*
 * Holds a named symbol's two addresses, its length and its display colour as plain read-write
 * properties, whose setters store values without any checks.
 */
using System.Drawing;

namespace T5SuitePro
{
    public class SymbolHelper
    {
        private string varname = string.Empty;
        private int start_address = 0;
        private int flash_start_address = 0;
        private int length = 0;
        /// <summary>
        /// Stays black until a caller sets another colour.
        /// </summary>
        private Color _color = Color.Black;

        /// <summary>
        /// Kept separate from Start_address, so setting either one never changes the other.
        /// </summary>
        public int Flash_start_address
        {
            get { return flash_start_address; }
            set { flash_start_address = value; }
        }
        public int Start_address
        {
            get { return start_address; }
            set { start_address = value; }
        }
        public int Length
        {
            get { return length; }
            set { length = value; }
        }
        public string Varname
        {
            get { return varname; }
            set { varname = value; }
        }
        public Color Color
        {
            get { return _color; }
            set { _color = value; }
        }
    }
}
