using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

using OfficeOpenXml;
using System.Xaml;
using System.Globalization;

namespace Autogen_WS
{
    /// <summary>
    /// One row of 地址段映射: which register type code it covers, its Modbus area, its first address and
    /// the number base of tag offsets.
    /// </summary>
    public class DevMapperRule
    {
        public string PLCVarType;
        public string VarType;
        public int Addr1st;
        public int FromBase;
    }

    public class DevMapperRuleTable
    {
        public List<DevMapperRule> Tables = new List<DevMapperRule>();

        public bool Load(string xlsxfile)
        {
            Tables.Clear();
            int plc_address_col = 1;
            int plc_addr_group_dev_col = 2;
            int plc_addr_group_type_col = 3;
            int plc_addr_group_addr_col = 4;

            // Only areas 0, 1, 3 and 4 are accepted. Any other text in column 2 fails the whole
            // load.
            Regex reType = new Regex(@"\[(0|1|3|4)区\]");

            using (ExcelPackage p = new ExcelPackage(new System.IO.FileInfo(xlsxfile)))
            {
                using (var wsMapper = p.Workbook.Worksheets["地址段映射"])
                {
                    int maxIndex = 2;
                    int rowIndex = maxIndex - 1;
                    while (true)
                    {
                        rowIndex++;
                        DevMapperRule rule = new DevMapperRule();
                        String plc_code,var_type, hmi_type, begin_addr;
                        try
                        {
                            // Columns are 1 register type code, 2 area, 3 first address, 4 number
                            // base. A null cell ends the table.
                            plc_code = wsMapper.Cells[rowIndex, plc_address_col].Value.ToString();
                            var_type = wsMapper.Cells[rowIndex, plc_addr_group_dev_col].Value.ToString();
                            hmi_type = wsMapper.Cells[rowIndex, plc_addr_group_type_col].Value.ToString();
                            begin_addr = wsMapper.Cells[rowIndex, plc_addr_group_addr_col].Value.ToString();
                        }
                        catch
                        {
                            break;
                        }

                        if (String.IsNullOrEmpty(plc_code))
                        {
                            break;
                        }

                        rule.PLCVarType = plc_code;

                        int __addr1st;

                        Match mHMIType = reType.Match(var_type);
                        if (!mHMIType.Success)
                            return false;
                        rule.VarType = mHMIType.Groups[1].Value;

                        Regex reHexNum = new Regex(@"0x([0-9a-fA-F]+)");
                        // Column 3 may be hex when written with 0x, for example "0x10" gives 16.
                        // Otherwise it must be a decimal integer.
                        Match mHex = reHexNum.Match(hmi_type);
                        if (mHex.Success)
                        {
                            hmi_type = mHex.Groups[1].Value;
                            if (!Int32.TryParse(hmi_type, NumberStyles.HexNumber, null,out __addr1st))
                                return false;
                        }
                        else
                        {
                            if (!Int32.TryParse(hmi_type,out __addr1st))
                                return false;
                        }

                        rule.Addr1st = __addr1st;

                        // Column 4 is read as decimal. It becomes the base passed to
                        // Convert.ToInt32 when a tag is resolved.
                        if (!Int32.TryParse(begin_addr,out __addr1st))
                            return false;
                        rule.FromBase = __addr1st;

                        Tables.Add(rule);
                    }
                }
            }
            if (Tables.Count == 0)
                return false;

            return true;
        }
    }
}
