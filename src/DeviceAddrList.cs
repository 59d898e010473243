/*
 * Reads the 设备地址 sheet into an ordered list of device names and endpoints, from row 2 until a row
 * has a blank name or endpoint cell. A device's position in this list is the device index that
 * address resolution returns and that the JSON output uses to pick its endpoint.
 */
using OfficeOpenXml;
using System;
using System.Collections.Generic;

namespace Autogen_WS
{
    public class DeviceAddrList
    {
        public List<DeviceAddrInfo> deviceAddrInfos = new List<DeviceAddrInfo>();

        public bool Load(string xlsxfile)
        {
            deviceAddrInfos.Clear();

            var device_name_col = 1;
            var device_ep_col = 2;

            using (ExcelPackage p = new ExcelPackage(new System.IO.FileInfo(xlsxfile)))
            {
                using (var devWorksheet = p.Workbook.Worksheets["设备地址"])
                {
                    int rowStart = 2;
                    int row = rowStart - 1;

                    while (true)
                    {
                        row++;
                        DeviceAddrInfo info = new DeviceAddrInfo();
                        try
                        {
                            info.deviceName = devWorksheet.Cells[row, device_name_col].Value.ToString();
                            info.ep = devWorksheet.Cells[row, device_ep_col].Value.ToString();
                        }
                        catch
                        {
                            break;
                        }

                        // Both reads throw on a blank cell inside the try, so these checks only
                        // catch cells whose text is empty; a row with a name but no endpoint ends
                        // the list instead of failing the load.
                        if (String.IsNullOrEmpty(info.deviceName))
                        {
                            break;
                        }

                        if (String.IsNullOrEmpty(info.ep))
                            return false;

                        deviceAddrInfos.Add(info);
                    }
                }
            }

            if (deviceAddrInfos.Count==0)
                return false;

            return true;
        }
    }

    public class DeviceAddrInfo
    {
        public string deviceName;
        public string ep;
    }
}
