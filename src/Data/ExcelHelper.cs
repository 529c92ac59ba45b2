/*
 * Exports a DataTable or DataSet to an Excel workbook or to CSV files, and reads one worksheet of
 * an .xlsx or .xls file back into a DataTable. Export always builds an .xlsx temp file with
 * EPPlus, one worksheet per table. That file is then copied to the target, or for .xls passed to
 * Excel2AQ, with an ExcelLibrary rebuild and then a plain copy as fallbacks. Import picks a reader
 * by extension and builds the columns with createDataTables. It then fills rows with
 * importSheetData, which turns date-formatted numbers into dates and widens a column to string
 * when a value will not fit.
 */
using AQFramework.Data;
using ExcelLibrary.SpreadSheet;
using OfficeOpenXml;
using OfficeOpenXml.Style;
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;

namespace AQFramework.Data
{
	public static class ExcelHelper
	{
		#region EXPORT
		/// <summary>
		/// A DataTable can belong to only one DataSet, so a table that already has one is copied. A
		/// free table is added itself and stays owned by the new set afterwards.
		/// </summary>
		public static void ToExcel(DataTable dtInput, string filename, ExportFormat excelFormat = ExportFormat.Excel2007, bool IsPrintHeader = true, Dictionary<string, Color> pColorColumns = null)
		{
			DataSet dsInput = new DataSet();
			if (dtInput.DataSet != null)
			{
				dsInput.Tables.Add(dtInput.Copy());
			}
			else
			{
				dsInput.Tables.Add(dtInput);
			}
			ToExcel(dsInput, filename, excelFormat, IsPrintHeader, pColorColumns);
		}

		/// <summary>
		/// The extension of filePath_ is ignored and the format decides it, in the same folder
		/// under the same base name; for example "C:\out\report.csv" with Excel2007 becomes
		/// "C:\out\report.xlsx".
		/// </summary>
		public static void ToExcel(DataSet dsInput, string filePath_, ExportFormat excelFormat, bool IsPrintHeader = true, Dictionary<string, Color> pColorColumns = null)
		{
			string filePath = filePath_;
			string fileExt = Path.GetExtension(filePath).ToLower();
			string excelName = Path.GetFileNameWithoutExtension(filePath);

			// This deletes the file at the caller's own path even when a different extension is
			// written in the end.
			if (File.Exists(filePath)) File.Delete(filePath);

			if (excelFormat == ExportFormat.Excel2003)
				fileExt = ".xls";
			else
				fileExt = ".xlsx";

			if (fileExt == ".xls")
			{
				foreach (DataTable dt in dsInput.Tables)
				{
					// A table with 65,000 or more rows switches .xls output to .xlsx, keeping
					// under the 65,536-row limit of the .xls format; 70,000 rows gives .xlsx even
					// when Excel2003 was requested.
					if (dt.Rows.Count >= 65000)
					{
						fileExt = ".xlsx";
						break;
					}
				}
			}

			filePath = Path.Combine(Path.GetDirectoryName(filePath_), Path.GetFileNameWithoutExtension(filePath_) + fileExt);
			if (File.Exists(filePath)) File.Delete(filePath);

			var j = 0;
			string wsnameCheck = "";
			// The steps above leave fileExt as either .xls or .xlsx, so this block runs on every
			// call.
			if (fileExt == ".xlsx" || fileExt == ".xls")
			{
				// The GUID prefix keeps temp names apart when several exports run at once.
				string tmpFile = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString() + "_" + Path.GetFileNameWithoutExtension(filePath) + ".xlsx");
				if (File.Exists(tmpFile)) File.Delete(tmpFile);
				FileInfo newTmpFile = new FileInfo(tmpFile);
				wsnameCheck = "";
				j = 0;
				foreach (DataTable dt in dsInput.Tables)
				{
					// Committing changes on a copy drops rows marked Deleted from what is written,
					// and leaves the caller's table and its row states untouched.
					var dtTemp = dt.Copy();
					dtTemp.AcceptChanges();

					// A package is opened on the same temp file for each table and saved at the
					// end of each pass, so each pass adds one worksheet to the file written by the
					// pass before.
					using (ExcelPackage op = new ExcelPackage(newTmpFile))
					{
						// wsnameCheck holds each used name as "/name/" markers. An unnamed table
						// gets excelName plus a counter, and a clash appends the counter, then a
						// random number. Two tables named "Data" give "Data" and then "Data0",
						// since j was still 0.
						string wsname = string.IsNullOrEmpty(dtTemp.TableName) ? excelName + (j++).ToString() : dtTemp.TableName;
						if (wsnameCheck.Contains("/" + wsname + "/")) wsname = wsname + (j++).ToString();
						if (wsnameCheck.Contains("/" + wsname + "/")) wsname = wsname + new Random().Next().ToString();
						wsnameCheck += "/" + wsname + "/";

						ExcelWorksheet ws = op.Workbook.Worksheets.Add(wsname);
						// Data starts at A1, and with IsPrintHeader the first row holds the column
						// names.
						ws.Cells[1, 1].LoadFromDataTable(dtTemp, IsPrintHeader);
						var colCount = 0;
						foreach (DataColumn dc in dtTemp.Columns)
						{
							colCount++;
							// colCount is 1-based to match EPPlus column numbers. String columns
							// get the text format "@", DateTime columns get "dd/mm/yyyy", and
							// columns listed in pColorColumns get a solid fill, matched by name.
							if (dc.DataType == typeof(string))
							{
								ws.Column(colCount).Style.Numberformat.Format = "@";
							}
							else if (dc.DataType == typeof(DateTime))
							{
								ws.Column(colCount).Style.Numberformat.Format = "dd/mm/yyyy";
							}
							if (pColorColumns != null && pColorColumns.ContainsKey(dc.ColumnName))
							{
								ws.Column(colCount).Style.Fill.PatternType = ExcelFillStyle.Solid;
								ws.Column(colCount).Style.Fill.BackgroundColor.SetColor(pColorColumns[dc.ColumnName]);
							}
						}
						op.Save();
					}
				}

				if (fileExt == ".xlsx" && File.Exists(tmpFile))
				{
					File.Copy(tmpFile, filePath);
				}
				else if (fileExt == ".xls" && File.Exists(tmpFile))
				{
					using (Excel2AQ ex = new Excel2AQ())
					{
						// The result of ExcelConvert is judged only by whether filePath exists
						// afterwards.
						ex.ExcelConvert("Excel95to97", tmpFile, filePath);
						if (!File.Exists(filePath))//thử một lần nữa , nếu FAIL thư viện tự check file
						{
							// This rebuild reads dsInput directly rather than the committed
							// copies, and it resets j and wsnameCheck so sheet names follow the
							// same scheme as above.
							Workbook workbookxls = new Workbook();
							wsnameCheck = "";
							j = 0;
							foreach (DataTable dt in dsInput.Tables)
							{
								string wsname = string.IsNullOrEmpty(dt.TableName) ? excelName + (j++).ToString() : dt.TableName;
								if (wsnameCheck.Contains("/" + wsname + "/")) wsname = wsname + (j++).ToString();
								if (wsnameCheck.Contains("/" + wsname + "/")) wsname = wsname + new Random().Next().ToString();
								wsnameCheck += "/" + wsname + "/";

								Worksheet worksheetxls = new Worksheet(wsname);

								for (int i = 0; i < dt.Columns.Count; i++)
								{
									// ExcelLibrary cells are 0-based, so the header takes row 0
									// and data rows shift down by rowstep. Null and DBNull values
									// are skipped and their cells stay empty.
									if (IsPrintHeader) worksheetxls.Cells[0, i] = new Cell(dt.Columns[i].ColumnName);

									int rowstep = IsPrintHeader ? 1 : 0;
									for (int iRow = 0; iRow < dt.Rows.Count; iRow++)
									{ if (dt.Rows[iRow][i] != null) if (dt.Rows[iRow][i] != DBNull.Value) worksheetxls.Cells[iRow + rowstep, i] = new Cell(dt.Rows[iRow][i]); }
								}

								workbookxls.Worksheets.Add(worksheetxls);
							}

							workbookxls.Save(filePath);
						}
						// As a last resort the temporary .xlsx content is copied under the .xls
						// path.
						if (!File.Exists(filePath))//thử lần cuối, worl fail mới xuất....
						{ File.Copy(tmpFile, filePath); }
					}
				}
				// The temp file is removed only when execution reaches here; an exception earlier
				// leaves it in the temp folder.
				if (File.Exists(tmpFile)) { File.Delete(tmpFile); }
			}
		}
		#region ToCsv
		/// <summary>
		/// One table goes to filename itself. With several tables, each gets its own file suffixed
		/// with its name, or else with its 1-based position. For example, "out.csv" with a table
		/// "A" and an unnamed second table gives "out_A.csv" and "out_2.csv". A null or table-less
		/// DataSet writes nothing.
		/// </summary>
		public static void ToCsv(DataSet dsInput, string filename, bool IsPrintHeader = true)
		{
			if (dsInput != null && dsInput.Tables.Count > 0)
			{
				if (dsInput.Tables.Count == 1) ToCsv(dsInput.Tables[0], filename, IsPrintHeader);
				else
				{
					var i = 0;
					foreach (DataTable dt in dsInput.Tables)
					{
						i++;
						ToCsv(dt, Path.Combine(Path.GetDirectoryName(filename), Path.GetFileNameWithoutExtension(filename) + "_" + (string.IsNullOrEmpty(dt.TableName) ? i.ToString() : dt.TableName) + Path.GetExtension(filename)), IsPrintHeader);
					}
				}
			}
		}

		/// <summary>
		/// The file is overwritten. A field holding a comma, quote, CR or LF is wrapped in quotes
		/// with inner quotes doubled, so say "a" becomes "say ""a""". Every line, header included,
		/// ends with a trailing comma.
		/// </summary>
		public static void ToCsv(DataTable dtInput, string filename, bool IsPrintHeader = true)
		{
			using (StreamWriter sw = new StreamWriter(filename, false))
			{
				String strLine = "", strValue = "", strHeader = "";
				for (int k = 0; k < dtInput.Columns.Count; k++)
				{
					strHeader += (dtInput.Columns[k].ColumnName.IndexOfAny(new[] { ',', '"', '\r', '\n' }) >= 0 ? "\"" + dtInput.Columns[k].ColumnName.Replace("\"", "\"\"") + "\"" : dtInput.Columns[k].ColumnName) + ",";
				}
				if (IsPrintHeader)
					sw.WriteLine(strHeader);
				for (int i = 0; i < dtInput.Rows.Count; i++)
				{
					strLine = "";
					strValue = "";
					for (int j = 0; j < dtInput.Rows[i].ItemArray.Length; j++)
					{
						// DBNull.ToString() is an empty string, so missing values become empty
						// fields.
						strValue = dtInput.Rows[i][j].ToString();
						if (strValue == null) { strValue = ""; }
						if (strValue.IndexOfAny(new[] { ',', '"', '\r', '\n' }) >= 0)
						{
							strValue = "\""
							+ strValue.Replace("\"", "\"\"") +
							"\"";
						}
						strLine += strValue + ",";
					}
					sw.WriteLine(strLine);
				}
			}
		}
		#endregion
		#endregion

		#region IMPORT
		/// <summary>
		/// Loading is first tried directly with ExcelLibrary. On failure, a file Excel2AQ reports
		/// as version "95" is converted to a temp copy, loaded and deleted. Null is returned if the
		/// conversion leaves no file or any step throws. Any other version returns the empty
		/// Workbook made at the start.
		/// </summary>
		public static Workbook ReadExcelWithXls95(string fileExcel)
		{
			Workbook workbook = new Workbook();
			try
			{
				workbook = Workbook.Load(fileExcel);
			}
			catch
			{
				try
				{
					using (Excel2AQ ex = new Excel2AQ())
					{
						if (ex.ExcelGetVersion(fileExcel) == "95")
						{
							string strUrl2 = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString() + "_" + Path.GetFileName(fileExcel));
							ex.ExcelConvert("Excel95to97", fileExcel, strUrl2);
							if (File.Exists(strUrl2))
							{
								workbook = Workbook.Load(strUrl2);
								File.Delete(strUrl2);
							}
							else return null;

						}
					}
				}
				catch (Exception)
				{
					return null;
				}
			}
			return workbook;
		}
		/// <summary>
		/// Each sheet becomes a row with empty c0 and c1 columns and its name in sheetName, with
		/// "$" removed. An extension other than .xls or .xlsx returns the empty three-column table.
		/// </summary>
		public static DataTable ToSheetNames(string fileExcel)
		{
			string fileExt = Path.GetExtension(fileExcel).ToLower();
			var dt = new DataTable();
			dt.Columns.Add("c0", typeof(string)).MaxLength = 50;
			dt.Columns.Add("c1", typeof(string)).MaxLength = 50;
			dt.Columns.Add("sheetName", typeof(string)).MaxLength = 150;
			if (fileExt == ".xlsx")
			{
				using (ExcelPackage package = new ExcelPackage(new FileInfo(fileExcel)))
				{
					if (package != null)
						foreach (var sheet in package.Workbook.Worksheets) dt.Rows.Add("", "", sheet.Name.Replace("$", ""));
				}
			}
			else if (fileExt == ".xls")
			{
				Workbook workbook = ReadExcelWithXls95(fileExcel);
				if (workbook != null)
					foreach (var sheet in workbook.Worksheets) dt.Rows.Add("", "", sheet.Name.Replace("$", ""));
			}
			return dt;
		}
		#region Private
		/// <summary>
		/// Rows after the header are read column by column, and k is the 0-based position in dt of
		/// sheet column iCol. Null cells leave the field as DBNull.
		/// </summary>
		private static Boolean importSheetData(bool isXLS2003, DataTable dt, object oSheet, int startRow, int endRow, int startColumn, int endColumn, bool hasHeader)
		{
			for (int iRow = startRow + (hasHeader ? 1 : 0); iRow <= endRow; iRow++)
			{
				var row = dt.NewRow();
				int icol = 0;
				var changeDataType = false;
				for (int iCol = startColumn; iCol <= endColumn; iCol++)
				{
					var k = icol++;
					var value = getCellValue(oSheet, iRow, iCol);

					if (value != null)
					{
						try
						{
							// A double whose format contains "/yy" is read as an OLE Automation
							// date. Because "m" means minutes in .NET, the format becomes for
							// example "dd/MM/yyyy". The date is stored as is in a DateTime column,
							// otherwise as text formatted that way. A zero value leaves the field
							// empty.
							if (isXLS2003)
							{
								//it's a date
								if (value.GetType() != null && value.GetType() == typeof(double) && (oSheet as Worksheet).Cells[iRow, iCol].FormatString != null && (oSheet as Worksheet).Cells[iRow, iCol].FormatString.Contains(@"/yy"))
								{

									double d = (value as double?).GetValueOrDefault();
									if (d != 0)
									{
										var format = (oSheet as Worksheet).Cells[iRow, iCol].FormatString;
										format = format.Replace("m", "M");
										var date = DateTime.FromOADate(d);
										if (row.Table.Columns[k].DataType == typeof(DateTime))
											row[k] = date;
										else
											row[k] = date.ToString(format);
									}
								}
								else
									row[k] = value;
							}
							else
							{
								//it's a date
								if (value.GetType() != null && value.GetType() == typeof(double) && ((oSheet as ExcelWorksheet).Cells[iRow, iCol].Style != null && (oSheet as ExcelWorksheet).Cells[iRow, iCol].Style.Numberformat.Format.Contains(@"/yy") || (oSheet as ExcelWorksheet).Column(iCol).Style != null && (oSheet as ExcelWorksheet).Column(iCol).Style.Numberformat.Format.Contains(@"/yy")))
								{
									double d = (value as double?).GetValueOrDefault();
									if (d != 0)
									{
										// The cell's own format wins, and the column format is
										// used when only the column carries a date pattern.
										var format = (oSheet as ExcelWorksheet).Cells[iRow, iCol].Style.Numberformat.Format.Contains(@"/yy") ? (oSheet as ExcelWorksheet).Cells[iRow, iCol].Style.Numberformat.Format : (oSheet as ExcelWorksheet).Column(iCol).Style.Numberformat.Format;
										format = format.Replace("m", "M");
										var date = DateTime.FromOADate(d);
										if (row.Table.Columns[k].DataType == typeof(DateTime))
											row[k] = date;
										else
											row[k] = date.ToString(format);
									}
								}
								else
									row[k] = value;
							}
						}
						catch (Exception ex)
						{

							var msg = ex.Message;
							// A DataRow type mismatch reports "Expected type is". The column is
							// then rebuilt as string, moved back to position k, and the whole row
							// is retried through iRow-- and break. changeDataType keeps the
							// half-filled row out. Any other exception is swallowed and leaves the
							// field empty.
							if (msg.Contains("Expected type is"))
							{
								var columnName = dt.Columns[k].ColumnName;

								ChangeColumnDataType(dt, columnName, typeof(string));

								dt.Columns[columnName].SetOrdinal(k);
								iRow--;
								changeDataType = true;

								break;
							}
						}
					}
				}
				if (!changeDataType)
					dt.Rows.Add(row);
			}

			return true;
		}

		/// <summary>
		/// ExcelLibrary Worksheet and EPPlus ExcelWorksheet are both accepted; any other object
		/// yields null.
		/// </summary>
		private static object getCellValue(object oSheet, int iRow, int iCol)
		{
			if (oSheet is Worksheet)
			{
				CellCollection cells = (oSheet as Worksheet).Cells;

				return cells[iRow, iCol] != null ? cells[iRow, iCol].Value : null;
			}
			else if (oSheet is ExcelWorksheet)
			{
				var cells = (oSheet as ExcelWorksheet).Cells;

				return cells[iRow, iCol] != null ? cells[iRow, iCol].Value : null;
			}

			return null;
		}

		/// <summary>
		/// A column is named by its header cell, or else "Column_" plus its sheet index. A
		/// duplicate gets its index appended, so two "Name" headers in columns 2 and 5 give "Name"
		/// and "Name5". The type comes from the first non-null value below the header, and an
		/// all-empty column is string.
		/// </summary>
		private static bool createDataTables(DataTable dt, object oSheet, int startRow, int endRow, int startColumn, int endColumn, bool hasHeader)
		{
			for (int iCol = startColumn; iCol <= endColumn; iCol++)
			{
				string columnName = "Column_" + iCol;
				if (hasHeader)
				{
					var objCellValue = getCellValue(oSheet, startRow, iCol);
					columnName = objCellValue != null ? objCellValue.ToString() : columnName;
				}

				//Trùng Name Columm
				if (dt.Columns.Contains(columnName)) columnName = columnName + iCol.ToString();

				Type type = null;
				for (int iRow = startRow + (hasHeader ? 1 : 0); iRow <= endRow; iRow++)
				{
					var cellValue = getCellValue(oSheet, iRow, iCol);
					if (cellValue != null)
					{
						type = cellValue.GetType();
						break;
					}
				}
				if (type == null) type = typeof(string);
				dt.Columns.Add(columnName, type);
			}

			return true;
		}

		/// <summary>
		/// pFileExt overrides the file's extension. A missing file throws. An unknown extension
		/// returns an empty DataTable. A sheet name that is not found falls back to the first
		/// sheet.
		/// </summary>
		public static DataTable ToDataTable(string fileExcel, string pSheetName = "", bool hasHeader = true, string pFileExt = "")
		{
			FileInfo FI = new FileInfo(fileExcel);

			string fileExt = pFileExt == "" ? Path.GetExtension(fileExcel).ToLower() : pFileExt;
			string sheetName = pSheetName.Replace("$", "");

			if (!FI.Exists) throw new Exception("File " + fileExcel + " Does Not Exists");

			if (fileExt == ".xlsx")
			{
				using (ExcelPackage package = new ExcelPackage(FI))
				{
					if (package.Workbook.Worksheets.Count == 0) return new DataTable();
					ExcelWorksheet workSheet;
					if (sheetName != "" && package.Workbook.Worksheets[sheetName] != null)
						workSheet = package.Workbook.Worksheets[sheetName];
					else
						workSheet = package.Workbook.Worksheets.First();
					DataTable dt = new DataTable(workSheet.Name);
					// A sheet with no used range returns a table carrying the sheet name but no
					// columns.
					if (workSheet.Dimension == null) return dt;
					var start = workSheet.Dimension.Start;
					var end = workSheet.Dimension.End;
					createDataTables(dt, workSheet, start.Row, end.Row, start.Column, end.Column, hasHeader);
					importSheetData(false, dt, workSheet, start.Row, end.Row, start.Column, end.Column, hasHeader);
					return dt;
				}
			}
			else if (fileExt == ".xls")
			{
				Workbook workbook = ReadExcelWithXls95(fileExcel);
				if (workbook == null) return new DataTable();
				if (workbook.Worksheets.Count == 0) { workbook = null; return new DataTable(); }
				// .xls sheet names are matched case-insensitively, falling back to the first
				// sheet.
				if (string.IsNullOrEmpty(sheetName) || workbook.Worksheets.FirstOrDefault(r => r.Name.Equals(sheetName, StringComparison.OrdinalIgnoreCase)) == null)
					sheetName = workbook.Worksheets[0].Name;

				foreach (Worksheet worksheet in workbook.Worksheets)
				{
					if (worksheet.Name.Equals(sheetName, StringComparison.OrdinalIgnoreCase))
					{
						CellCollection cells = worksheet.Cells;

						DataTable dt = new DataTable(worksheet.Name);

						// An empty or inverted cell range returns the named table with no columns.
						if (cells == null || cells.LastRowIndex < cells.FirstRowIndex || cells.LastColIndex < cells.FirstColIndex) return dt;
						createDataTables(dt, worksheet, cells.FirstRowIndex, cells.LastRowIndex, cells.FirstColIndex, cells.LastColIndex, hasHeader);
						importSheetData(true, dt, worksheet, cells.FirstRowIndex, cells.LastRowIndex, cells.FirstColIndex, cells.LastColIndex, hasHeader);
						return dt;
					}
				}
				workbook = null;
				return new DataTable();
			}

			return new DataTable();
		}

		/// <summary>
		/// Returns false when the column is missing or the swap throws, and true when the type
		/// already matches. Values go through Convert.ChangeType into a column named "temperary",
		/// and a value that fails stays DBNull. The old column is removed and the new one is
		/// renamed, so it ends up last; callers needing the old position must reset the ordinal, as
		/// importSheetData does.
		/// </summary>
		public static Boolean ChangeColumnDataType(DataTable table, string columnname, Type newtype)
		{
			if (!table.Columns.Contains(columnname))
				return false;

			DataColumn column = table.Columns[columnname];
			if (column.DataType == newtype)
				return true;

			try
			{
				DataColumn newcolumn = new DataColumn("temperary", newtype);
				table.Columns.Add(newcolumn);
				foreach (DataRow row in table.Rows)
				{
					try
					{
						row["temperary"] = Convert.ChangeType(row[columnname], newtype);
					}
					catch { }
				}
				table.Columns.Remove(columnname);
				newcolumn.ColumnName = columnname;
			}
			catch (Exception)
			{

				return false;
			}
			return true;
		}
		#endregion
		#endregion
	}

}
