/*
 * Turns a PLC address string into a device index, a register area and a numeric address. Load
 * reads one regex and the numbers of its capture groups for device name, register type and offset,
 * then loads the area mapping rules from the same workbook. Resolve matches an address with that
 * regex, finds the device by exact name in deviceAddrs, takes the rule for the register type and
 * adds the parsed offset to the rule's first address. Load must have succeeded and deviceAddrs
 * must be set before Resolve is called.
 */
using OfficeOpenXml;
using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace Autogen_WS
{
    public class AnalysisAddr
    {
        DevMapperRuleTable devMapperRuleTable = new DevMapperRuleTable();
        public DeviceAddrList deviceAddrs;

        private string regexPattern;
        private int groupIdxOfDeviceName;
        private int groupIdxOfRegType;
        private int groupIdxOfAddr;

        /// <summary>
        /// Reads only row 2 of the 地址格式 sheet: the pattern in column 1 and three group numbers in
        /// columns 2 to 4. A missing sheet, a blank cell or a non-integer group number throws
        /// inside the try and gives false.
        /// </summary>
        public bool Load(string xlsxfile)
        {
            int plc_address_col = 1;
            int plc_addr_group_dev_col = 2;
            int plc_addr_group_type_col = 3;
            int plc_addr_group_addr_col = 4;

            using (ExcelPackage p = new ExcelPackage(new System.IO.FileInfo(xlsxfile)))
            {
                using (var wsAnalysis = p.Workbook.Worksheets["地址格式"])
                {
                    int index = 2;
                    try
                    {
                        regexPattern = wsAnalysis.Cells[index, plc_address_col].Value.ToString();

                        groupIdxOfDeviceName = int.Parse(wsAnalysis.Cells[index, plc_addr_group_dev_col].Value.ToString());

                        groupIdxOfRegType = int.Parse(wsAnalysis.Cells[index, plc_addr_group_type_col].Value.ToString());

                        groupIdxOfAddr = int.Parse(wsAnalysis.Cells[index, plc_addr_group_addr_col].Value.ToString());
                    }
                    catch
                    {
                        return false;
                    }
                }
            }
            if (!devMapperRuleTable.Load(xlsxfile))
                return false;

            return true; 
        }

        public bool Resolve(string plc_addr, out int plc_index, out string type, out int addr)
        {
            string plc_name;
            string plc_vt;
            type = null;
            addr = 0;
            // Outputs are reset first, so an early false leaves type null and addr 0; plc_index
            // may already hold a found device when a later step fails.
            plc_index = -1;

            Regex reAddr = new Regex(regexPattern??"");
            Match mAddr = reAddr.Match(plc_addr);
            if (!mAddr.Success)
                return false;


            plc_name = mAddr.Groups[groupIdxOfDeviceName].Value;

            plc_index = deviceAddrs.deviceAddrInfos.FindIndex(info => info.deviceName == plc_name);
            if (plc_index == -1)
                return false;

            plc_vt = mAddr.Groups[groupIdxOfRegType].Value;
            // Rules are matched by exact text; when several rules share one code, only the first
            // is used.
            var mapRules = from mapRule in devMapperRuleTable.Rules where mapRule.PLCVarType == plc_vt select mapRule;
            if (mapRules.Count() == 0)
                return false;

            var rule = mapRules.First();
            type = rule.VarType;

            string offsetText = mAddr.Groups[groupIdxOfAddr].Value;
            // FromBase must be 2, 8, 10 or 16, and the digits valid in it, or the address does not
            // resolve. Example: "17" in base 8 is 15, and with Addr1st 100 the result is 115.
            int offset;
            try
            {
                offset = Convert.ToInt32(offsetText, rule.FromBase);
            }
            catch
            {
                return false;
            }
            addr = offset + rule.Addr1st;

            return true;
        }
    }
}
