/*
 * Reads the 类表 sheet into a list of classes to generate, one per row from row 2, each naming its
 * class, the worksheet holding its properties, whether it is a single object or an array, and its
 * object name. Reading stops at the first blank class cell, which also happens when the sheet is
 * missing. A row lacking a table or object name, or an empty result, makes Load return false.
 */
using OfficeOpenXml;
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Autogen_WS
{
    public class ClassList
    {
        public List<ClassInfo> classInfos = new List<ClassInfo>();
        public bool Load(string xlsxfile)
        {
            // Cleared first so a repeated Load does not append to an earlier result; a failed Load
            // keeps the rows read before the failure.
            classInfos.Clear();

            var class_col = 1;
            var table_col = 2;
            var singleton_col = 3;
            var obj_col = 4;

            using (ExcelPackage p = new ExcelPackage(new System.IO.FileInfo(xlsxfile)))
            {
                using (var classWorksheet = p.Workbook.Worksheets["类表"])
                {
                    int rowStart = 2;
                    int row = rowStart - 1;

                    while (true)
                    {
                        row++;
                        ClassInfo info = new ClassInfo();
                        try
                        {
                            // A blank cell in column 1 has a null Value, so the read throws and
                            // the list ends here. A blank table or object cell fails the checks below.
                            info.className = classWorksheet.Cells[row, class_col].Value.ToString();
                            info.tableName = classWorksheet.Cells[row, table_col].Value?.ToString();
                            var single = classWorksheet.Cells[row, singleton_col].Value?.ToString();
                            if (!String.IsNullOrEmpty(single))
                            {
                                // Any capital Y anywhere marks a singleton: "Y" or "YES" match,
                                // "y" does not.
                                if (Regex.IsMatch(single, "Y"))
                                {
                                    info.isSingleton = true;
                                }
                            }
                            info.objectName = classWorksheet.Cells[row, obj_col].Value?.ToString();
                        }
                        catch
                        {
                            break;
                        }

                        if (String.IsNullOrEmpty(info.className))
                        {
                            break;
                        }

                        if (String.IsNullOrEmpty(info.tableName))
                            return false;

                        if (String.IsNullOrEmpty(info.objectName))
                            return false;

                        classInfos.Add(info);
                    }
                }
            }

            if (classInfos.Count==0)
                return false;

            return true;
        }
    }

    /// <summary>
    /// One row of the class sheet; className names the generated file, tableName the worksheet of
    /// properties, objectName the owner name given to each variable.
    /// </summary>
    public class ClassInfo
    {
        public string className;
        public string tableName;
        public bool isSingleton;
        public string objectName;
    }

}
