/*
 * Offline tests, outside the SAP collection, for the connector's helper rules. They cover the SQL
 * tokenizer splitting a statement into width-limited lines, SapConvert splitting delimited string
 * rows and byte rows, and SapConvert reading SAP date strings.
 */
using System;
using System.Text;
using Garvovex.Connectors.SAP;
using Xunit;

namespace Tests.Sap
{
    public class SapRulesTests
    {
        /// <summary>
        /// The cases drop the commas between select columns, a trailing semicolon and a leading
        /// "//" comment line. Every first line starts with a space. Inside an IN list the commas
        /// stay, with no space after them, and the closing parenthesis gets a space before it.
        /// </summary>
        [Theory]
        [InlineData("SELECT MATNR, MTART, MATKL FROM MARA WHERE MTART = 'FERT' AND MATNR LIKE 'A%' AND BRGEW > 10.5;",
            " SELECT MATNR MTART MATKL FROM MARA WHERE MTART = 'FERT' AND| MATNR LIKE 'A%' AND BRGEW > 10.5")]
        [InlineData("// joined\nSELECT A~MATNR, B~MAKTX FROM MARA AS A INNER JOIN MAKT AS B ON A~MATNR = B~MATNR WHERE B~SPRAS = 'E'",
            " SELECT A~MATNR B~MAKTX FROM MARA AS A INNER JOIN MAKT AS B| ON A~MATNR = B~MATNR WHERE B~SPRAS = 'E'")]
        [InlineData("SELECT MTART, SUM( BRGEW ) FROM MARA GROUP BY MTART", " SELECT MTART SUM( BRGEW ) FROM MARA GROUP BY MTART")]
        [InlineData("SELECT MATNR FROM MARA WHERE MATNR IN ('A-100', 'A-200', 'B3', 'A-400')",
            " SELECT MATNR FROM MARA WHERE MATNR IN ('A-100','A-200',|'B3','A-400' )")]
        public void TokenizerSplitsStatementIntoLines(string query, string lines)
        {
            var tokenizer = new SapTokenize();
            tokenizer.SetQuery(query);
            tokenizer.Start();
            // Lines are joined with "|". In the first case the line " SELECT … 'FERT' AND" is
            // exactly 60 characters, so " MATNR" starts the next line.
            Assert.Equal(lines, string.Join("|", tokenizer.SqlGetLines(60)));
        }

        /// <summary>
        /// The row "A-100||||   ||" holds the fields "A-100", an empty one and three blanks.
        /// Without removeAllBlanks both the empty and the blank field come back as a single space;
        /// with it, both come back empty.
        /// </summary>
        [Theory]
        [InlineData("A-100||Pump housing||10.500||20230115||120000||", false, "A-100|Pump housing|10.500|20230115|120000")]
        [InlineData("000042||-1.5E-3||7||", false, "000042|-1.5E-3|7")]
        [InlineData("A-100||||   ||", false, "A-100| | ")]
        [InlineData("A-100||||   ||", true, "A-100||")]
        public void ConvertSplitsDataRowsAtTheirTrailingDelimiter(string row, bool removeAllBlanks, string fields)
        {
            Assert.Equal(fields, string.Join("|", new SapConvert().ParseRow(row, removeAllBlanks)));
        }

        [Fact]
        public void ConvertSplitsRawRowsOnlyWithTheExpectedColumnCount()
        {
            var raw = Encoding.UTF8.GetBytes("Pumpengehäuse;;7;;");
            // The raw bytes are split on ";;" and read as UTF-8, so the "ä" survives. With 2
            // expected columns the row splits; with 3 it does not, and ParseRow returns null.
            Assert.Equal(new[] { "Pumpengehäuse", "7" }, new SapConvert().ParseRow(raw, 2));
            Assert.Null(new SapConvert().ParseRow(raw, 3));
        }

        [Theory]
        [InlineData("20230115", 2023, 1, 15)]
        [InlineData("2023-01-15", 2023, 1, 15)]
        [InlineData("00000000", 1, 1, 1)]
        public void ConvertReadsSapDates(string text, int year, int month, int day)
        {
            // Only the date part is compared. The compact and dashed forms read the same, and the
            // all-zero date gives year 1, month 1, day 1.
            Assert.Equal(new DateTime(year, month, day), SapConvert.StringToDate(text).Date);
        }
    }
}
