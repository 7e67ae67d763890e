/*
 * Presents a 16- or 32-bit register value as a list of dropdowns, one per labelled bit field, and
 * keeps the dropdowns and a hex text box in step. UpdateStructBits stores the register in
 * BitDesCpy and rebuilds the list through MakeDataGrid, which reads each field's bits from bval
 * and selects the matching label. Changing a dropdown calls UpdateRegBits to write the chosen
 * field values back into bval and refreshes the hex text. Typing hex and pressing Enter replaces
 * bval and rebuilds the list, while the loading flag keeps selections made during a rebuild from
 * being written back.
 */
namespace SSXMonitor
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Linq;
    using System.Windows.Controls;
    using System.Windows.Input;
    using RegisterProcess;

    /// <summary>
    /// Interaction logic for winRegBits.xaml
    /// </summary>
    public partial class WinRegBits
    {
        /// <summary>
        /// The register being shown; dropdown changes and the hex text box write their results into
        /// its bval, so the object passed to UpdateStructBits is changed in place.
        /// </summary>
        public StructBits BitDesCpy;
        /// <summary>
        /// True while MakeDataGrid builds the dropdowns, so the SelectionChanged events it causes
        /// are ignored; it starts true, so no selection is handled before the first build ends.
        /// </summary>
        public bool loading = true;

        public WinRegBits()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// Packs the bits into 4 bytes, bit 0 going into the lowest bit of the first byte, then
        /// reads them as one uint in the machine's byte order and formats 8 hex digits; a BitArray
        /// longer than 32 bits does not fit the buffer.
        /// </summary>
        public string BitArray32toHexStr(BitArray bArray)
        {
            byte[] ba = new byte[4];
            bArray.CopyTo(ba, 0);   //copies to a byte array from 0 to all
            return  BitConverter.ToUInt32(ba, 0).ToString("X8");

        }

        public string UInt2HexStr(uint val)
        {
            // "X8" gives a fixed width of 8 digits, so 0x1A becomes "0000001A".
            return val.ToString("X8");
        }

        public string UInt2HexStr(ushort val)
        {
            // Four digits for 16-bit registers, so 0x1A becomes "001A".
            return val.ToString("X4");
        }


        /// <summary>
        /// Field positions are counted from bit 0 in the order of RegDes.bits. For fields of 2 and
        /// 3 bits with bval 0x1C, the first reads bits 0-1 as 0 and the second reads bits 2-4 as 7,
        /// so the entry whose value is 7 is selected. Any exception, such as a field reaching past
        /// bit 15 or 31, shows a message box and stops adding the remaining fields.
        /// </summary>
        public void MakeDataGrid(ItemCollection ItemCol, StructBits RegDes)
        {
            int regval;
            int histcnt = 0;
            loading = true;
            try
            {
                string sVal;
                foreach (BitDescriptor bd in RegDes.bits)
                {
                    ComboBox cbox = new ComboBox { Name = bd.GroupName };
                    cbox.Width = 130;
                    cbox.SelectionChanged += cbox_SelectedIndexChanged;
                    // 1st bit must exists; make first existing bit position as first entry of the vector
                    regval = 0;
                    if (bd.label != null && bd.label.Count > 0)
                    {
                        int len = 16;
                        //Fill the combobox with labels
                        foreach (BitsDictionary key in bd.label)
                            cbox.Items.Add(key.key);
                        //all the DataGrid should show combo control
                        ItemCol.Add(cbox);
                        // Anything that is not a uint is handled as a 16-bit ushort.
                        if (RegDes.bval is uint)
                            len = 32;
                        //define corresponding regval value
                        for (int ii = 0; ii < bd.nbits; ii++)
                        {
                            if ((histcnt + ii) < len)
                            {

                                int regbit;
                                if (RegDes.bval is uint)
                                {
                                    if ((((uint)RegDes.bval & (1 << (histcnt + ii))) == 0))
                                        regbit = 0;
                                    else
                                        regbit = 1;
                                }
                                else
                                {
                                    if ((((ushort)RegDes.bval & (1 << (histcnt + ii))) == 0))
                                        regbit = 0;
                                    else
                                        regbit = 1;
                                }
                                // Bit ii of the field goes to bit ii of regval, so the field value
                                // is right-aligned.
                                regval |= regbit << ii;
                            }
                            else
                                throw new ArgumentOutOfRangeException(bd.GroupName+" "+Convert.ToString(histcnt + bd.nbits));
                        }
                        // FirstOrDefault gives null when no label has this value, and reading key
                        // then throws, which the catch turns into null.
                        try
                        {
                            //restore the dictionary key Text from the binary value
                            sVal = bd.label.FirstOrDefault(x => x.value == regval).key;
                        }
                        catch
                        {// value not found
                            sVal = null;
                        }
                        if (sVal != null)
                            cbox.SelectedItem = sVal; // see events in WinConfig.xaml.cs -> DtGrid_PreparingCellForEdit
                        else
                        {
                            cbox.IsEnabled = false; // if combobox uninitialized Disable item
                        }
                    }
                    // Advances for every field, labelled or not, so later fields keep their bit
                    // positions.
                    histcnt += bd.nbits;
                }

				    // Shows the value that was read, 8 digits for uint and 4 for ushort.
				    if (RegDes.bval is uint)
					     txBox_BitsValue.Text = UInt2HexStr(((uint)RegDes.bval));
				    else
					     txBox_BitsValue.Text = UInt2HexStr((ushort)RegDes.bval);
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(ex.Message, "Error Bit regsiter", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            }
            // Cleared after the catch as well, so dropdown changes are handled even after an
            // error.
            loading = false;
        }

        /// <summary>
        /// Rebuilds the register from the selected dropdown entries. A field whose dropdown has no
        /// selection, or that has no labels, keeps its bits.
        /// </summary>
        public void UpdateRegBits(ItemCollection ItemCol, StructBits StBits)
        {
            int bitdescNo;
            // Value collects each selected field value shifted to its start bit, and Mask marks
            // those fields' bits. A 3-bit field at bit 2 with selected value 5 gives Mask 0x1C and
            // Value 0x14; with bval 0xFF the loop below clears bits 2-4 to give 0xE3, then sets
            // 0x14, giving 0xF7.
            int Value = 0;
            int Mask = 0;
            int startpos = 0;
            ComboBox ibox = null;
            BitArray iRbits = new BitArray(32);

            if ((ItemCol == null) || (StBits == null))
                return;

            foreach (BitDescriptor bit in StBits.bits) // foreach line on Bitsdescriptor in Register
            {
                bitdescNo = 0;
                if (bit.label != null && bit.label.Count > 0)
                {
                    // The dropdown is found by its Name, which MakeDataGrid set to the group name.
                    for (int jj = 0; jj < ItemCol.Count; jj++)
                    {
                        ibox = ((ItemCol[jj]) as ComboBox);
                        //cbox is declared using .tag derivative of grp name i.e STOP Mode,..
                        if (ibox.Name == bit.GroupName)
                        {
                            break;
                        }
                    }
                    if (ibox.SelectedItem != null)
                    {
                        bitdescNo =
                            bit.label.Find((BitsDictionary x) => (x.key == (ibox.SelectedItem as string))).value;
                        // The shift is done on a long, so a 32-bit field gives a full mask before
                        // the cast to int.
                        Mask |= (int)(((1L << bit.nbits) - 1) << startpos);
                    }
                }
                // A field without a selection adds 0 here, but its bits are outside Mask and are
                // not written.
                Value |= bitdescNo << startpos;
                startpos += bit.nbits;
            }
            // Only the bits of fields with a selected entry are overwritten. The others keep their
            // device values.
            for (int ii = 0; ii < startpos; ii++)
            {
                if ((Mask & (1 << ii)) == 0)
                    continue;
                if (StBits.bval is uint)
                {

                    uint val = (uint)StBits.bval;
                    val &= ~(((uint)1) << ii);
                    val |= (uint)Value & (((uint)1) << ii);
                    StBits.bval = val;
                }
                else
                {
                    ushort val = (ushort)StBits.bval;
                    val &= (ushort)~(1 << ii);
                    val |= (ushort)(Value & (1 << ii));
                    StBits.bval = val;
                }
            }
        }

        public void UpdateStructBits(StructBits bits)
        {

            GridView gv = Bits_ListView.View as GridView;
            BitDesCpy = bits;

            // Old items and columns are removed before MakeDataGrid adds the new ones, so the list
            // has one column headed by the register name.
            Bits_ListView.Items.Clear();
            gv.Columns.Clear();
            gv.Columns.Add(new GridViewColumn { Header = bits.bitsname });
            MakeDataGrid(Bits_ListView.Items, bits);
        }

        #region local functions

        private void txBox_BitsValue_Update()
        {
            try
            {
                // The text is read as hex without a prefix, so "00FF" gives 255. Invalid text, or
                // more than 16 bits for a 16-bit register, restores the previous value in the catch.
                uint tmp = uint.Parse(txBox_BitsValue.Text, System.Globalization.NumberStyles.AllowHexSpecifier);
                if (BitDesCpy != null)
                {
                    // The parsed value keeps the register's type, so a 16-bit register stays a
                    // ushort; the list is then rebuilt to match the new value.
                    BitDesCpy.bval = (BitDesCpy.bval is uint) ? (object)tmp : Convert.ToUInt16(tmp);
                    UpdateStructBits(BitDesCpy);
                }
            }
            catch
            {
                // Writes the unchanged bval back as hex, undoing the rejected text.
                if (BitDesCpy.bval is uint)
                    txBox_BitsValue.Text = UInt2HexStr(((uint)BitDesCpy.bval));
                else
                    txBox_BitsValue.Text = UInt2HexStr((ushort)BitDesCpy.bval);
            }
        }

        #endregion

        #region event functions


        void cbox_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (loading == true) 
                return;
            // Only the register value and the hex text are refreshed; the dropdowns already show
            // the new choice.
            UpdateRegBits(Bits_ListView.Items, BitDesCpy);
            if (BitDesCpy.bval is uint)
                txBox_BitsValue.Text = UInt2HexStr(((uint)BitDesCpy.bval));
            else
                txBox_BitsValue.Text = UInt2HexStr((ushort)BitDesCpy.bval);
        }

        void txBox_BitsValue_KeyDown(object sender, KeyEventArgs e)
        {
            // Only Enter commits the typed hex; marking the key handled stops it from being
            // processed further.
            if (e.Key != Key.Return) return;
            e.Handled = true;
            txBox_BitsValue_Update();
        }

        void winRegBits_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Cancelling the close and hiding keeps this window and its BitDesCpy alive for reuse.
            e.Cancel = true;
            Hide();
        }



        #endregion

    }

}
