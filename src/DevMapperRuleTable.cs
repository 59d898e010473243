/*
 * Loads the 地址段映射 sheet into rules that map a PLC register code to an area, a first address and
 * the number base of the address offset. Rows are read from row 2 until a row has any of its four
 * cells blank. A row whose area or numbers do not parse makes the whole load fail, as does an
 * empty table.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

using OfficeOpenXml;
using System.Globalization;

namespace Autogen_WS
{
    public class DevMapperRule
    {
        public string PLCVarType;
        public string VarType;
        public int Addr1st;
        public int FromBase;
    }

    public class DevMapperRuleTable
    {
        public List<DevMapperRule> Rules = new List<DevMapperRule>();

        public bool Load(string xlsxfile)
        {
            Rules.Clear();
            int plc_code_col = 1;
            int area_col = 2;
            int addr1st_col = 3;
            int from_base_col = 4;

            // The area cell must contain a bracketed tag with one of the digits 0, 1, 3 or 4
            // before 区; that digit alone becomes VarType, which the JSON carries as Mode.
            Regex reArea = new Regex(@"\[(0|1|3|4)区\]");

            using (ExcelPackage p = new ExcelPackage(new System.IO.FileInfo(xlsxfile)))
            {
                using (var wsMapper = p.Workbook.Worksheets["地址段映射"])
                {
                    int rowStart = 2;
                    int rowIndex = rowStart - 1;
                    while (true)
                    {
                        rowIndex++;
                        DevMapperRule rule = new DevMapperRule();
                        String plc_code, area, addr1st, from_base;
                        try
                        {
                            plc_code = wsMapper.Cells[rowIndex, plc_code_col].Value.ToString();
                            area = wsMapper.Cells[rowIndex, area_col].Value.ToString();
                            addr1st = wsMapper.Cells[rowIndex, addr1st_col].Value.ToString();
                            from_base = wsMapper.Cells[rowIndex, from_base_col].Value.ToString();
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

                        Match mArea = reArea.Match(area);
                        if (!mArea.Success)
                            return false;
                        rule.VarType = mArea.Groups[1].Value;

                        // A 0x followed by hex digits anywhere in the cell selects hex, so "0x1F"
                        // gives 31; otherwise the whole cell must be a decimal integer, and "0x"
                        // with no digits fails.
                        Regex reHexNum = new Regex(@"0x([0-9a-fA-F]+)");
                        Match mHex = reHexNum.Match(addr1st);
                        if (mHex.Success)
                        {
                            addr1st = mHex.Groups[1].Value;
                            if (!Int32.TryParse(addr1st, NumberStyles.HexNumber, null,out rule.Addr1st))
                                return false;
                        }
                        else
                        {
                            if (!Int32.TryParse(addr1st,out rule.Addr1st))
                                return false;
                        }

                        // FromBase is only checked to be an integer here; Resolve rejects bases
                        // that Convert.ToInt32 does not accept.
                        if (!Int32.TryParse(from_base,out rule.FromBase))
                            return false;

                        Rules.Add(rule);
                    }
                }
            }
            if (Rules.Count == 0)
                return false;

            return true;
        }
    }
}
