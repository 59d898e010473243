/*
 * Loads every sheet the tool needs from one workbook, turns each property row of each class sheet
 * into variable items with a resolved device index, area and address, and writes them out as
 * plcgroup.json and, on request, as C# property regions, both in a Generated folder beside the
 * workbook. LoadXlsxFile must succeed first, because Gen_CS and Gen_WS_Json read the item, class
 * and device lists it fills. Failures are reported through ErrorMsgbox plus a false return.
 */
using Newtonsoft.Json;
using OfficeOpenXml;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;

namespace Autogen_WS
{
    /// <summary>
    /// One property of one object as it goes into the JSON; array classes produce one item per
    /// element, differing in objectName and the resolved fields. plcIndex, regType and mbAddr are
    /// filled by AnalysisAddr.Resolve.
    /// </summary>
    public class WS_ItemInfo
    {
        public string propDescription;
        public string propName;
        public string typeName;
        public double scale = 1;
        public bool isError = false;
        public int plcIndex = 0;
        public string regType;
        public int mbAddr = -1;
        public string objectName;

        /// <summary>
        /// Copies all nine fields; the loader clones after adding an item so that filling in the
        /// next element does not change the item already in the list.
        /// </summary>
        public WS_ItemInfo Clone()
        {
            WS_ItemInfo info = new WS_ItemInfo();
            info.propDescription = this.propDescription;
            info.propName = this.propName;
            info.typeName = this.typeName;
            info.scale = this.scale;
            info.isError = this.isError;
            info.plcIndex = this.plcIndex;
            info.regType = this.regType;
            info.mbAddr = this.mbAddr;
            info.objectName = this.objectName;
            return info;
        }

        /// <summary>
        /// Only the exact text bool becomes bool; every other type, such as int, is declared as
        /// float in the generated class.
        /// </summary>
        public string GetPropertyType()
        {
            if (typeName == "bool")
                return "bool";

            return "float";
        }
    }

    public class DataInfos : INotifyPropertyChanged
    {
        public Action<string> ErrorMsgbox;
        private string XlsxFile;

        private double progress;
        public double Progress
        {
            get
            {
                return progress;
            }
            set
            {
                if (progress == value)
                    return;
                progress = value;
                NotifyPropertyChanged();
            }
        }

        /// <summary>
        /// Items of all classes in load order: class by class, row by row, and element by element
        /// within a row.
        /// </summary>
        List<WS_ItemInfo> infos = new List<WS_ItemInfo>();
        DeviceAddrList deviceAddrs = new DeviceAddrList();
        ClassList classList = new ClassList();
        AnalysisAddr analysisAddr = new AnalysisAddr();
        DevMapperRuleTable devMapperRuleTable = new DevMapperRuleTable();
        public DataInfos()
        {

        }

        /// <summary>
        /// The order matters: the device list is handed to analysisAddr before its rules load and
        /// before any address is resolved. Each loader opens the file on its own, and a failing
        /// step stops the run with its own message.
        /// </summary>
        public bool LoadXlsxFile(string xlsxFile)
        {
            XlsxFile = xlsxFile;

            if (!classList.Load(XlsxFile))
            {
                ErrorMsgbox?.Invoke("加载类表失败");
                return false;
            }

            if (!deviceAddrs.Load(XlsxFile))
            {
                ErrorMsgbox?.Invoke("加载地址失败");
                return false;
            }
            analysisAddr.deviceAddrs = deviceAddrs;

            if (!analysisAddr.Load(XlsxFile))
            {
                ErrorMsgbox?.Invoke("加载转换器失败");
                return false;
            }

            return LoadItemInfo(XlsxFile);
        }

        /// <summary>
        /// Infos is cleared and Progress reset once for the whole run; classes load in class-sheet
        /// order and the first failing class stops the rest, leaving the items read so far in
        /// infos.
        /// </summary>
        private bool LoadItemInfo(string xlsxfile)
        {
            infos.Clear();

            this.Progress = 0;

            for(int i=0;i<classList.classInfos.Count;i++)
            {
                if (!LoadClassItemInfo(xlsxfile, classList.classInfos[i]))
                    return false;
            }

            return true;
        }


        private bool LoadClassItemInfo(string xlsxfile,ClassInfo classInfo)
        {
            // Fixed columns of a class sheet; column 6 is not read. Column 8 holds the PLC
            // address, and for array classes columns 8 onward hold one address per element.
            int col_desc = 2;
            int col_propName = 3;
            int col_propType = 4;
            int col_scale = 5;
            int col_iserr = 7;
            int col_plcAddr = 8;

            int arrayCount = 0;
            using (ExcelPackage p = new ExcelPackage(new System.IO.FileInfo(xlsxfile)))
            {
                using (var classWorksheet = p.Workbook.Worksheets[classInfo.tableName])
                {
                    if (classWorksheet == null)
                    {
                        ErrorMsgbox?.Invoke("找不到表:" + classInfo.tableName);
                        return false;
                    }

                    // For an array class the element count is the number of row-1 headers
                    // containing HMI寄存器, scanned from column 8 up to the first blank header; other
                    // headers are passed over but not counted.
                    if (!classInfo.isSingleton)
                    {
                        int index = col_plcAddr;
                        Regex reHmiRegister = new Regex(@"HMI寄存器");
                        while (true)
                        {
                            string addrHeader;

                            try
                            {
                                addrHeader = classWorksheet.Cells[1, index].Value.ToString();
                            }
                            catch
                            {
                                break;
                            }

                            if (addrHeader == null)
                            {
                                break;
                            }

                            if (addrHeader == "")
                            {
                                break;
                            }

                            if (reHmiRegister.IsMatch(addrHeader))
                            {
                                arrayCount++;
                            }
                            index++;
                        }

                        if (arrayCount < 1)
                        {
                            ErrorMsgbox?.Invoke("\"HMI寄存器\" 找不到");
                            return false;
                        }
                    }

                    // Rows are read from row 2 until the description cell is blank; a row with a
                    // description must also have a name and a type, or the whole load fails.
                    int rowStart = 2;
                    int row = rowStart;
                    while (true)
                    {
                        WS_ItemInfo ii = new WS_ItemInfo();
                        try
                        {
                            ii.propDescription = classWorksheet.Cells[row, col_desc].Value.ToString();
                        }
                        catch
                        {
                            break;
                        }

                        try
                        {
                            ii.propName = classWorksheet.Cells[row, col_propName].Value.ToString();
                        }
                        catch
                        {
                            ErrorMsgbox?.Invoke("没有名称异常 描述=" + ii.propDescription);
                            return false;
                        }

                        try
                        {
                            ii.typeName = classWorksheet.Cells[row, col_propType].Value.ToString();
                        }
                        catch
                        {
                            ErrorMsgbox?.Invoke("没有类型异常 描述=" + ii.propDescription);
                            return false;
                        }

                        try
                        {
                            // A blank scale cell throws and is ignored, and text that does not
                            // parse as a double is ignored too; either way the scale stays 1.
                            var scale = classWorksheet.Cells[row, col_scale].Value.ToString();
                            if (!String.IsNullOrEmpty(scale))
                            {
                                double parsedScale;
                                if (Double.TryParse(scale, out parsedScale))
                                {
                                    ii.scale = parsedScale;
                                }
                            }
                        }
                        catch
                        {

                        }

                        try
                        {
                            // As with the singleton flag, any capital Y in the cell sets isError;
                            // a blank cell leaves it false.
                            var is_error = classWorksheet.Cells[row, col_iserr].Value.ToString();
                            if (!String.IsNullOrEmpty(is_error))
                            {
                                if (Regex.IsMatch(is_error, "Y"))
                                {
                                    ii.isError = true;
                                }
                            }
                        }
                        catch
                        {

                        }

                        // Trimmed before the duplicate check and before use as a generated
                        // property name, so " Speed" and "Speed" count as the same property.
                        ii.propName = ii.propName.Trim();
                        ii.typeName = ii.typeName.Trim();
                        ii.propDescription = ii.propDescription.Trim();

                        if (classInfo.isSingleton)
                        {
                            ii.objectName = classInfo.objectName;

                            // A property name may appear only once per object name, checked
                            // against all classes loaded so far, not just this sheet.
                            if (infos.Any(info => info.propName == ii.propName && info.objectName == ii.objectName))
                            {
                                ErrorMsgbox?.Invoke("相同的属性名:" + ii.propName + " 对象:" + ii.objectName + " 描述:" + ii.propDescription);
                                return false;
                            }

                            string plc_addr;

                            try
                            {
                                plc_addr = classWorksheet.Cells[row, col_plcAddr].Value.ToString();
                            }
                            catch
                            {
                                ErrorMsgbox?.Invoke("没有PLC地址 描述=" + ii.propDescription);
                                return false;
                            }

                            // Resolve writes the device index, area and address straight into the
                            // item's fields; a singleton row without a resolvable address fails
                            // the load.
                            if (!analysisAddr.Resolve(plc_addr, out ii.plcIndex, out ii.regType, out ii.mbAddr))
                            {
                                ErrorMsgbox?.Invoke(plc_addr + " 不能转换为modbus地址" + " 描述:" + ii.propDescription);
                                return false;
                            }
                            infos.Add(ii);
                            ii = ii.Clone();
                        }
                        else
                        {

                            // Element i uses column 8 + i and the name objectName[i]: with three
                            // matching headers and object name pump, the elements are pump[0],
                            // pump[1] and pump[2], read from columns 8, 9 and 10.
                            for (int i = 0; i < arrayCount; i++)
                            {
                                ii.objectName = String.Format("{0}[{1}]", classInfo.objectName, i);

                                if (infos.Any(info => info.propName == ii.propName && info.objectName == ii.objectName))
                                {
                                    ErrorMsgbox?.Invoke("相同的属性名:" + ii.propName + " 对象:" + ii.objectName + " 描述:" + ii.propDescription);
                                    return false;
                                }

                                string plc_addr;

                                try
                                {
                                    plc_addr = classWorksheet.Cells[row, col_plcAddr + i].Value.ToString();
                                }
                                catch
                                {
                                    // A blank address cell skips just that element: no item is
                                    // made for it and no message is shown.
                                    continue;
                                }

                                if (!analysisAddr.Resolve(plc_addr, out ii.plcIndex, out ii.regType, out ii.mbAddr))
                                {
                                    ErrorMsgbox?.Invoke(plc_addr + " 不能转换为modbus地址" + " 描述:" + ii.propDescription);
                                    return false;
                                }
                                infos.Add(ii);
                                // Cloning here keeps each element a separate item; without it the
                                // next pass would rename and re-resolve the item already added.
                                ii = ii.Clone();
                            }
                        }

                        row++;
                        // Progress counts rows and never reaches 100 mid-sheet: 99 + 1 gives 100,
                        // which is set back to 50. After a class ends at 100, the next class's
                        // first row makes 101, which also drops to 50.
                        Progress += 1;
                        if (Progress >= 100)
                            Progress = 50;
                    }
                }

                Progress = 100;
                return true;
            }
            

        }

        /// <summary>
        /// Collects one class's properties for code generation, one entry per property name,
        /// keeping the first item found. Singletons match the object name exactly; array classes
        /// match any objectName[n], so the lowest-indexed element that has an address supplies the
        /// description, type and error flag.
        /// </summary>
        Dictionary<string, WS_ItemInfo> GetClassItemInfo(ClassInfo classInfo)
        {
            Dictionary<string, WS_ItemInfo> map = new Dictionary<string, WS_ItemInfo>();

            if (classInfo.isSingleton)
            {
                foreach (WS_ItemInfo info in infos)
                {
                    if (info.objectName != classInfo.objectName)
                        continue;

                    if (map.ContainsKey(info.propName))
                    {
                        continue;
                    }

                    map.Add(info.propName, info);
                }
            }
            else
            {
                foreach (WS_ItemInfo info in infos)
                {
                    // Element objects are matched by the object name followed by an index in
                    // brackets.
                    if (!info.objectName.StartsWith(classInfo.objectName + "["))
                        continue;

                    if (!Regex.IsMatch(info.objectName, @"\[\d+\]"))
                        continue;

                    if (map.ContainsKey(info.propName))
                    {
                        continue;
                    }

                    map.Add(info.propName, info);
                }
            }
            return map;
        }

        /// <summary>
        /// Writes the generated region for one class: per property a summary comment, a Description
        /// attribute, an IsError attribute when flagged, and a bool or float auto-property, closed
        /// by #endregion.
        /// </summary>
        private void Gen_CS_Region(System.IO.StreamWriter sw, ClassInfo classInfo)
        {
            Dictionary<string, WS_ItemInfo> map = GetClassItemInfo(classInfo);

            sw.WriteLine("        #region 辅助代码生成");

            foreach (var item in map)
            {
                WS_ItemInfo info = item.Value;

                var indent = "        ";
                sw.WriteLine(indent + "/// <summary>");
                sw.WriteLine(indent + "/// " + info.propDescription);
                sw.WriteLine(indent + "/// </summary>");
                // Backslashes are doubled before quotes are escaped, so the backslash added in
                // front of a quote is not doubled again: He said "hi" becomes He said \"hi\", and
                // C:\tmp becomes C:\\tmp.
                sw.WriteLine(indent+"[Description(\"" + info.propDescription.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\")]");
                if (info.isError)
                {
                    sw.WriteLine(indent+"[IsError()]");
                }
                sw.WriteLine(indent + "public " + info.GetPropertyType() + " " + info.propName + "{ get; set; }");

                sw.WriteLine();
            }

            sw.WriteLine("        #endregion");
        }


        /// <summary>
        /// Builds Generated/&lt;className&gt;.cs beside the workbook. When &lt;className&gt;.cs
        /// exists beside the workbook it is copied line by line with the body of its generated
        /// region replaced; otherwise a new class skeleton is written around the region.
        /// </summary>
        private void Gen_CS(ClassInfo classInfo)
        {

            const int top = 0;
            const int in_region = 1;
            const int out_region = 2;
            // pos moves from top (copy lines) to in_region (drop lines while counting nested
            // regions) to out_region (copy the rest).
            int pos = top;

            int region_count = 0;

            var csFile = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(XlsxFile), "Generated", classInfo.className + ".cs");
            var csFileSrc = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(XlsxFile), classInfo.className + ".cs");
            if (!System.IO.Directory.Exists(System.IO.Path.GetDirectoryName(csFile)))
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(csFile));
            System.IO.StreamWriter sw = new System.IO.StreamWriter(csFile, false, Encoding.UTF8);

            if (System.IO.File.Exists(csFileSrc))
            {
                System.IO.StreamReader sr = new System.IO.StreamReader(csFileSrc);
                // If the source has no marker, every line is copied and no region is written; if
                // the matching #endregion never comes, the rest of the file is dropped.
                while (!sr.EndOfStream)
                {
                    string line = sr.ReadLine();
                    switch (pos)
                    {
                        case top:
                            {
                                // Everything from the region marker to its matching #endregion is
                                // dropped. Gen_CS_Region writes the marker and #endregion again.
                                if (line.Contains("#region 辅助代码生成"))
                                {
                                    pos = in_region;
                                    region_count = 1;
                                }
                                else
                                {
                                    sw.WriteLine(line);
                                }
                            }
                            break;
                        case in_region:
                            {
                                // Nested regions are counted so only the matching #endregion ends
                                // the generated one: marker, #region, #endregion, #endregion take
                                // the count 1, 2, 1, 0, and the new region is written at the last.
                                if (line.Contains("#region"))
                                {
                                    region_count++;
                                }
                                else if (line.Contains("#endregion"))
                                {
                                    region_count--;
                                    if (region_count == 0)
                                    {
                                        Gen_CS_Region(sw, classInfo);
                                        pos = out_region;
                                    }
                                }
                            }
                            break;
                        case out_region:
                            {
                                sw.WriteLine(line);
                            }
                            break;
                    }
                }
                sr.Close();
                sw.Flush();
                sw.Close();
            }
            else
            {
                // The skeleton puts the class in the XXX.Common namespace with an empty
                // constructor and a PropertyChanged event declaration.
                sw.WriteLine("using System.ComponentModel;");
                sw.WriteLine();
                sw.WriteLine("namespace XXX.Common");
                sw.WriteLine("{");
                sw.WriteLine("    public class "+classInfo.className+" : INotifyPropertyChanged");
                sw.WriteLine("    {");
                sw.WriteLine("        public "+classInfo.className+"()");
                sw.WriteLine("        {");
                sw.WriteLine();
                sw.WriteLine("        }");
                Gen_CS_Region(sw, classInfo);
                sw.WriteLine("        public event PropertyChangedEventHandler PropertyChanged;");
                sw.WriteLine("    }");
                sw.WriteLine("}");
                sw.Flush();
                sw.Close();
            }



        }

        /// <summary>
        /// Generates one file per class in class-sheet order and returns true in every case.
        /// </summary>
        public bool Gen_CS()
        {
            foreach(ClassInfo classInfo in classList.classInfos)
            {
                Gen_CS(classInfo);
            }
            return true;
        }

        /// <summary>
        /// Devices are added in the same order as the device list, so each variable's DeviceIndex,
        /// found by FindIndex in that list, points at the right endpoint. One variable is written
        /// per item, and the file is overwritten with indented JSON.
        /// </summary>
        public bool Gen_WS_Json()
        {
            PLCGroup plcgroup = new PLCGroup();
            for (int i = 0; i < deviceAddrs.deviceAddrInfos.Count(); i++)
            {
                plcgroup.Devices.Add(new PLCGroup.PLCDevice {EP=deviceAddrs.deviceAddrInfos[i].ep});
            }

            foreach (WS_ItemInfo info in infos)
            {
                plcgroup.Variables.Add(
                    new PLCGroup.PLCVariable
                    {
                        DeviceIndex = info.plcIndex,
                        Mode = info.regType,
                        Addr = info.mbAddr,
                        Type = info.typeName,
                        Scale=info.scale,
                        OwnerName = info.objectName,
                        PropertyName=info.propName
                    });
            }

            string jsonFile = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(XlsxFile), "Generated", "plcgroup.json");
            if (!System.IO.Directory.Exists(System.IO.Path.GetDirectoryName(jsonFile)))
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(jsonFile));
            System.IO.File.WriteAllText(jsonFile,Newtonsoft.Json.JsonConvert.SerializeObject(plcgroup,Formatting.Indented));

            return true;
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this,new PropertyChangedEventArgs(propertyName));
        }
    }
}
