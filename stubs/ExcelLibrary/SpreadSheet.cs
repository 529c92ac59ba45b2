// Stand-in for the ExcelLibrary package (namespace ExcelLibrary.SpreadSheet), which no registry here serves.
// Only the members AQFramework calls, written from those callers; it reads and writes Excel 97-2003 .xls through NPOI.
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ExcelLibrary.SpreadSheet
{
	public class Workbook
	{
		public List<Worksheet> Worksheets { get; } = new List<Worksheet>();

		public static Workbook Load(string file)
		{
			Workbook workbook = new Workbook();
			using (FileStream stream = File.OpenRead(file))
			{
				HSSFWorkbook hssf = new HSSFWorkbook(stream);
				for (int i = 0; i < hssf.NumberOfSheets; i++)
				{
					ISheet sheet = hssf.GetSheetAt(i);
					Worksheet worksheet = new Worksheet(sheet.SheetName);
					foreach (IRow row in sheet)
					{
						foreach (ICell cell in row)
						{
							CellType type = cell.CellType == CellType.Formula ? cell.CachedFormulaResultType : cell.CellType;
							if (type == CellType.Numeric) worksheet.Cells[cell.RowIndex, cell.ColumnIndex] = new Cell(cell.NumericCellValue) { FormatString = cell.CellStyle.GetDataFormatString() };
							else if (type == CellType.String) worksheet.Cells[cell.RowIndex, cell.ColumnIndex] = new Cell(cell.StringCellValue);
							else if (type == CellType.Boolean) worksheet.Cells[cell.RowIndex, cell.ColumnIndex] = new Cell(cell.BooleanCellValue);
						}
					}
					workbook.Worksheets.Add(worksheet);
				}
			}
			return workbook;
		}

		public void Save(string file)
		{
			HSSFWorkbook hssf = new HSSFWorkbook();
			Dictionary<string, ICellStyle> styles = new Dictionary<string, ICellStyle>();
			foreach (Worksheet worksheet in Worksheets)
			{
				ISheet sheet = hssf.CreateSheet(worksheet.Name);
				foreach (var item in worksheet.Cells.Items)
				{
					IRow row = sheet.GetRow(item.Key.Row) ?? sheet.CreateRow(item.Key.Row);
					ICell cell = row.CreateCell(item.Key.Col);
					object value = item.Value.Value;
					TypeCode typeCode = Type.GetTypeCode(value.GetType());
					if (typeCode == TypeCode.Boolean) cell.SetCellValue((bool)value);
					else if (typeCode == TypeCode.DateTime) cell.SetCellValue((DateTime)value);
					else if (typeCode >= TypeCode.SByte && typeCode <= TypeCode.Decimal) cell.SetCellValue(Convert.ToDouble(value));
					else cell.SetCellValue(value.ToString());

					string format = item.Value.FormatString;
					if (format != null)
					{
						if (!styles.ContainsKey(format))
						{
							styles[format] = hssf.CreateCellStyle();
							styles[format].DataFormat = hssf.CreateDataFormat().GetFormat(format);
						}
						cell.CellStyle = styles[format];
					}
				}
			}
			using (FileStream stream = File.Create(file))
			{
				hssf.Write(stream);
			}
		}
	}

	public class Worksheet
	{
		public Worksheet(string name)
		{
			Name = name;
		}

		public string Name { get; }

		public CellCollection Cells { get; } = new CellCollection();
	}

	public class CellCollection
	{
		internal Dictionary<(int Row, int Col), Cell> Items { get; } = new Dictionary<(int Row, int Col), Cell>();

		public Cell this[int row, int col]
		{
			get { return Items.TryGetValue((row, col), out Cell cell) ? cell : null; }
			set { Items[(row, col)] = value; }
		}

		public int FirstRowIndex => Items.Keys.Select(k => k.Row).DefaultIfEmpty(0).Min();

		public int LastRowIndex => Items.Keys.Select(k => k.Row).DefaultIfEmpty(-1).Max();

		public int FirstColIndex => Items.Keys.Select(k => k.Col).DefaultIfEmpty(0).Min();

		public int LastColIndex => Items.Keys.Select(k => k.Col).DefaultIfEmpty(-1).Max();
	}

	public class Cell
	{
		public Cell(object value)
		{
			Value = value;
			if (value is DateTime) FormatString = "dd/mm/yyyy";
		}

		public object Value { get; }

		public string FormatString { get; set; }
	}
}
