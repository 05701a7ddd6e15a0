using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Text;
using log4net;
using SAP.Middleware.Connector;

namespace Garvovex.Connectors.SAP
{
    public class SapDataService
    {
        /// <summary>
        /// One entry of a preparation table: the value goes into the named field of a newly
        /// appended row.
        /// </summary>
        public struct PrepData
        {
            public string FieldName { get; set; }
            public string EntryValue { get; set; }
        }

        public SapDataService(SapBaseConnection connection)
        {
            Log = connection.Log;
            DataConvert = new SapConvert();
            Connection = connection;
            // The tokenizer is built with no inputs and is not used by the methods of this class.
            Tokenizer = new SapTokenize(null, null, null, Log);
        }

        public SapTokenize Tokenizer { get; set; }

        internal SapConvert DataConvert { get; set; }
        public SapBaseConnection Connection { get; set; }
        protected ILog Log { get; set; }

        /// <summary>
        /// Connects to SAP server and invokes a function to retrieve a table
        /// As a DataView
        /// </summary>
        /// <param name="functionName"></param>
        /// <param name="tableName"></param>
        /// <param name="paramCollection">Order of parameter collection entries matter, inputs need to be added before output rows to avoid resetting rows</param>
        /// <returns></returns>
        public IList GetTableView(string functionName, string tableName, NameValueCollection paramCollection)
        {
            try
            {
                IRfcTable rfcTable = GetTable(functionName, tableName, paramCollection);
                // Returns the table's default view over the RFC table; the view stays bound to
                // that table and is not a detached copy.
                return ((ISupportTableView)rfcTable).DefaultView;
            }
            catch (Exception ex)
            {
                Log.Error("Error in SapDataService.GetTableView", ex);
                throw;
            }
        }

        /// <summary>
        /// Invokes a function to retrieve set of tables
        /// </summary>
        /// <param name="functionName">functionName</param>
        /// <param name="tableStrings">Tabkle names as list of strings</param>
        /// <param name="paramCollection">Additonal input parameters as name value collection</param>
        /// <returns></returns>
        public Dictionary<string, IRfcTable> GetTables(string functionName, List<string> tableStrings, NameValueCollection paramCollection)
        {
            RfcDestination destination = Connection.GetDestination();
            Dictionary<string, IRfcTable> tableDictionary = new Dictionary<string, IRfcTable>();
            try
            {
                IRfcFunction function = destination.Repository.CreateFunction(functionName);
                if (paramCollection != null)
                {
                    foreach (string key in paramCollection.AllKeys)
                    {
                        // Keys listed as local-only are settings for this client and are never
                        // sent, since the function would reject them as unknown parameters.
                        if (!SapConstants.SapAdvancedPropertiesLocalOnly.Contains(key))
                            function.SetValue(key, paramCollection[key]);
                    }
                }
                function.Invoke(destination);
                // Each requested name must be an existing table parameter of the function, or the
                // connector throws; a repeated name makes Dictionary.Add throw ArgumentException,
                // which the RfcBaseException catch does not wrap.
                foreach (string tableString in tableStrings)
                {
                    IRfcTable table = function.GetTable(tableString);
                    tableDictionary.Add(tableString, table);
                }
                Log.Info(
                    $"SapDataService.GetTables() - Invoked function:{functionName} and retrived tables:{String.Join(",", tableStrings)}");
                return tableDictionary;
            }
            catch (RfcBaseException ex)
            {
                string error = SapUtils.ExtractAbapExceptionDetails(ex);
                Log.ErrorFormat("Error in SapDataService.GetTables(): {0}", error);
                throw new Exception(error, ex);
            }
        }

        /// <summary>
        /// Invokes a function to retrieve a structure with a set of values and fields
        /// </summary>
        /// <param name="functionName"></param>
        /// <param name="structureName"></param>
        /// <param name="paramCollection"></param>
        /// <returns></returns>
        public IRfcStructure GetStructure(string functionName, string structureName, NameValueCollection paramCollection)
        {
            RfcDestination destination = Connection.GetDestination();
            try
            {
                IRfcFunction function = destination.Repository.CreateFunction(functionName);
                if (paramCollection != null)
                {
                    foreach (string key in paramCollection.AllKeys)
                    {
                        if (!SapConstants.SapAdvancedPropertiesLocalOnly.Contains(key))
                            function.SetValue(key, paramCollection[key]);
                    }
                }
                function.Invoke(destination);
                // The false argument stops the connector from filling in a default structure when
                // none was returned.
                IRfcStructure structure = function.GetStructure(structureName, false);
                return structure;
            }
            catch (RfcBaseException ex)
            {
                string error = SapUtils.ExtractAbapExceptionDetails(ex);
                Log.ErrorFormat("Error in SapDataService.GetStructure(): {0}", error);
                throw new Exception(error, ex);
            }
        }

        public void InvokeFunction(string functionName, NameValueCollection parametersInput,
                                   Dictionary<string, IRfcDataContainer> outputTables = null, Dictionary<string, IRfcParameter> parametersOutput = null)
        {
            RfcDestination destination = Connection.GetDestination();
            try
            {
                var func = destination.Repository.CreateFunction(functionName);
                // input parameters & structures :
                if (parametersInput != null)
                {
                    // Keys are grouped by the text before the first dot. "IMPORT.NAME" goes to
                    // group "IMPORT", "ROWS" goes to the empty group of plain parameters. Unlike
                    // the other methods, local-only keys are not filtered out here.
                    var keyByStructName = parametersInput.AllKeys.GroupBy(k => k.Contains(".") ? k.Split('.').FirstOrDefault() : string.Empty);
                    foreach (var structure in keyByStructName)
                    {
                        if (structure.Key == string.Empty)
                        {
                            // not structures. i.e regular parameters
                            foreach (var key in structure)
                            {
                                // 'tokenize' values if the retrieved - if any - string value contains TABLEROW(E1, E2,)
                                // This format has been setup by the SapDataServiceSource class when parsing input criterias:                                
                                string[] tableParameterValue = parametersInput.GetValues(key);
                                // A NameValueCollection key added more than once holds several
                                // values, and that is read as table rows; a single value is read as
                                // a table row only when it has the TABLEROW( form, else it is set
                                // as a scalar.
                                if (tableParameterValue != null && (tableParameterValue.Length > 1 ||
                                    (tableParameterValue.Length == 1 && tableParameterValue[0]?.StartsWith("TABLEROW(", StringComparison.Ordinal) == true)))
                                {
                                    Log.Debug(
                                        $"SapDataService.InvokeFunction() - Setting table:{key} input:'{parametersInput[key]}'");
                                    var table = func.GetTable(key);
                                    foreach (string rowString in tableParameterValue)
                                    {
                                        table.Append();
                                        // A value "TABLEROW('A', 'B')" becomes the row cells A and
                                        // B by position. Quotes and spaces are trimmed, so a cell
                                        // holding a comma gets split.
                                        string[] rows = rowString.Replace("TABLEROW(", string.Empty)
                                                                      .TrimEnd(')')
                                                                      .Split(',');
                                        // Cells are set by column index, so the order of values
                                        // must match the table's column order, and extra values
                                        // throw.
                                        for (int i = 0; i < rows.Length; i++)
                                            table.CurrentRow.SetValue(i, rows[i].Trim().Trim('\''));
                                    }
                                }
                                else
                                {
                                    Log.Debug(
                                        $"SapDataService.InvokeFunction() - Setting input value {key}:'{parametersInput[key]}'");
                                    // For a key with several values the indexer would return them
                                    // comma-joined, which is why the multi-value case is handled
                                    // above.
                                    func.SetValue(key, parametersInput[key]);
                                }
                            }
                        }
                        else
                        {
                            // Structure parameter (i.e. IMPORT.NAME):
                            var structureObj = func.GetStructure(structure.Key);
                            // The prefix is removed with Replace, so "IMPORT.NAME" sets field
                            // NAME; any later occurrence of "IMPORT." inside the name is removed
                            // too.
                            foreach (var key in structure) structureObj.SetValue(key.Replace($"{structure.Key}.", string.Empty), parametersInput[key]);
                        }
                    }
                }

                func.Invoke(destination);


                // optinally read originating function's export value parameters back:
                if (parametersOutput != null)
                {
                    // Values are replaced by index rather than in a foreach, because assigning
                    // through a dictionary being enumerated throws InvalidOperationException.
                    for (int i = 0; i < parametersOutput.Keys.Count; i++)
                    {
                        string key = parametersOutput.Keys.ElementAt(i);
                        // Names the function does not have are skipped silently and keep their
                        // value from the caller.
                        if (func.Any(f => f.Metadata.Name == key)) parametersOutput[key] = func[key];
                    }
                }

                // output tables and structures:
                if (outputTables != null)
                {
                    // ToList takes a snapshot of the keys, so the values can be replaced during
                    // the loop; a key that is not a parameter makes the indexer throw.
                    foreach (var key in outputTables.Keys.ToList())
                    {
                        var output = func[key].Metadata;
                        // Parameters that are neither table nor structure leave the caller's entry
                        // unchanged.
                        if (output.DataType == RfcDataType.TABLE) outputTables[key] = func.GetTable(key);
                        else if (output.DataType == RfcDataType.STRUCTURE) outputTables[key] = func.GetStructure(key);
                    }
                }

                Log.Info(
                    $"SapDataService.InvokeFunction() - Invoked function:{functionName} with {parametersInput?.Count ?? 0} input parameters and retrieved {outputTables?.Count ?? 0} tables/structures & {parametersOutput?.Count ?? 0} output values.");
            }
            catch (RfcBaseException ex)
            {
                string error = SapUtils.ExtractAbapExceptionDetails(ex);
                Log.ErrorFormat("Error in SapDataService.InvokeFunction(): {0}", error);
                // Unlike the other methods, the RFC exception is not kept as the inner exception,
                // so its stack trace is lost.
                throw new Exception(error);
            }
        }

        /// <summary>
        /// Connects to SAP server and invokes a function to retrieve a table
        /// </summary>
        /// <param name="functionName"></param>
        /// <param name="tableName"></param>
        /// <param name="parametersInput">Input parameter collection. Order of parameters matters. Inputs need to be added before output rows to avoid resetting rows</param>
        /// <param name="parametersOutput"></param>
        /// <returns></returns>
        public IRfcTable GetTable(string functionName, string tableName, NameValueCollection parametersInput, Dictionary<string, object> parametersOutput = null)
        {
            RfcDestination destination = Connection.GetDestination();
            try
            {
                IRfcFunction function = destination.Repository.CreateFunction(functionName);

                if (parametersInput != null)
                {
                    foreach (string key in parametersInput.AllKeys)
                    {
                        if (!SapConstants.SapAdvancedPropertiesLocalOnly.Contains(key))
                            function.SetValue(key, parametersInput[key]);
                    }
                }
                function.Invoke(destination);
                IRfcTable rfcTable = function.GetTable(tableName);
                if (parametersOutput != null)
                {
                    for (int i = 0; i < parametersOutput.Keys.Count; i++)
                    {
                        string key = parametersOutput.Keys.ElementAt(i);
                        // Unlike InvokeFunction, every requested output name must exist on the
                        // function, or GetValue throws.
                        parametersOutput[key] = function.GetValue(key);
                    }
                }
                Log.Info(
                    $"SapDataService.GetTable() - Invoked function:{functionName} and retrived table:{tableName} with {rfcTable.Count} rows.");
                return rfcTable;
            }
            catch (RfcBaseException ex)
            {
                string error = SapUtils.ExtractAbapExceptionDetails(ex);
                Log.ErrorFormat("Error in SapDataService.GetTable() for function {0}: {1}", functionName, error);
                throw new Exception(error, ex);
            }
        }
        /// <summary>
        /// Connects to SAP server and invokes a function to retrieve a table
        /// NOTE: This with preperation & input fabling can be collapsed into the above method.
        /// </summary>
        /// <param name="functionName"></param>
        /// <param name="resultTableName"></param>
        /// <param name="prepTableName"></param>
        /// <param name="prepDataList"></param>
        /// <returns></returns>
        public IRfcTable GetTable(string functionName, string resultTableName, string prepTableName, IList<PrepData> prepDataList)
        {
            RfcDestination destination = Connection.GetDestination();
            try
            {
                IRfcFunction function = destination.Repository.CreateFunction(functionName);

                IRfcTable tableprep = function.GetTable(prepTableName);

                // Every entry appends a new row holding one field, so N entries give N rows with
                // one field set in each.
                foreach (var prepData in prepDataList)
                {
                    tableprep.Append();
                    tableprep.SetValue(prepData.FieldName, prepData.EntryValue);
                }
                // The table is assigned back to its own parameter, which leaves the rows already
                // appended in place.
                function.SetValue(prepTableName, tableprep);

                function.Invoke(destination);
                IRfcTable rfcTable = function.GetTable(resultTableName);
                return rfcTable;
            }
            catch (RfcBaseException ex)
            {
                string error = SapUtils.ExtractAbapExceptionDetails(ex);
                Log.ErrorFormat("Error in SapDataService.GetTable() for function {0}: {1}", functionName, error);
                throw new Exception(error, ex);
            }
        }

        /// <summary>
        /// Connects to SAP server and invokes a function to retrieve a table
        /// NOTE: This, with preparation & input filling can be collapsed into the above method.
        /// </summary>
        /// <param name="functionName">Function</param>
        /// <param name="resultTableName">Output table</param>
        /// <param name="prepTableNames">List of prepation tables</param>
        /// <param name="prepDataList">Dictionary of values to be put into preparation tables.
        /// 					<>Naming convention: input/output table names with leading underscore is stripped off, i.e. the column OUTPUT_FIELDS is looked up in the dictionary by OUTPUT (removing anything following the _ (<tablename>_<otherinfo> e.g EXPORT_SAPTYPE)</>
        /// 					The dictionary key is the table name (string type) and the dictionary value a List of dictionary (fieldname, value pairs) </param>
        /// <param name="parametersInput">Parameter list to be passed in into the function variables like "QUERY_TABLE"->"<tablename>", "DELIMITER" -> ","</param>
        /// <param name="parametersOutput">Optional Dictionary of output variables retrieved by the function</param>
        public IRfcTable GetTable(string functionName, string resultTableName, List<string> prepTableNames,
                                  Dictionary<string,
                                      List<Dictionary<string, string>>> prepDataList,
                                  NameValueCollection parametersInput = null,
                                  Dictionary<string, object> parametersOutput = null)
        {
            RfcDestination destination = Connection.GetDestination();
            try
            {
                IRfcFunction function = destination.Repository.CreateFunction(functionName);
                // first handle prep / input tables:
                if (prepTableNames != null && prepTableNames.Count > 0)
                {
                    foreach (var prepTableName in prepTableNames)
                    {
                        Log.DebugFormat("Setting values in input table:{0}", prepTableName);
                        // The table name must exist on the function even if there is no data for
                        // it; a name missing from prepDataList leaves the table empty.
                        IRfcTable prepTable = function.GetTable(prepTableName);
                        if (prepDataList.ContainsKey(prepTableName))
                        {
                            foreach (var fields in prepDataList[prepTableName])
                            {
                                // Null rows are skipped so that they do not append empty rows.
                                if (fields == null) continue;
                                prepTable.Append();
                                foreach (var kp in fields)
                                {
                                    Log.DebugFormat("Setting table row - field.name:{0} field.value:{1}", kp.Key,
                                        kp.Value);
                                    prepTable.SetValue(kp.Key, kp.Value);
                                }
                            }
                            function.SetValue(prepTableName, prepTable);
                        }
                    }
                }

                // handle simple input values
                if (parametersInput != null)
                {
                    // Plain inputs are set after the preparation tables; the parameter notes warn
                    // that doing it the other way round can reset rows.
                    foreach (string key in parametersInput.AllKeys)
                        if (!SapConstants.SapAdvancedPropertiesLocalOnly.Contains(key))
                            function.SetValue(key, parametersInput[key]);
                }
                // Finally invoke function on SAP server
                function.Invoke(destination);
                // The result table is read only after Invoke; reading it before would return the
                // empty input table.
                IRfcTable rfcTable = function.GetTable(resultTableName);
                if (parametersOutput != null)
                {
                    for (int i = 0; i < parametersOutput.Keys.Count; i++)
                    {
                        string key = parametersOutput.Keys.ElementAt(i);
                        parametersOutput[key] = function.GetValue(key);
                        Log.Debug($"SapDataService.GetTable() - Retrieved output parameter {key}:{parametersOutput[key]}");
                    }
                }
                Log.InfoFormat(
                    "SapDataService.GetTable() - Invoked function:{0} and retrived table:{1} with {2} rows.",
                    functionName, resultTableName, rfcTable.Count);
                return rfcTable;
            }
            catch (RfcBaseException ex)
            {
                string error = SapUtils.ExtractAbapExceptionDetails(ex);
                Log.ErrorFormat("Error in SapDataService.GetTable() for function {0}: {1}", functionName, error);
                throw new Exception(error, ex);
            }
        }

        /// <summary>
        /// Returns field value by name from a Structure / structureView
        /// </summary>
        /// <param name="fieldName"></param>
        /// <param name="structureView"></param>
        /// <returns></returns>
        public string GetField(string fieldName, IRfcStructureView structureView)
        {
            return structureView[fieldName].ToString();
        }

        /// <summary>
        /// Returns field value by index from a Structure / structureView
        /// </summary>
        /// <param name="fieldIndex"></param>
        /// <param name="structureView"></param>
        /// <returns></returns>
        public string GetField(int fieldIndex, IRfcStructureView structureView)
        {
            return structureView[fieldIndex].ToString();
        }

        /// <summary>
        /// Returns a the RFC Structure back as a string
        /// </summary>
        /// <param name="tableName"></param>
        /// <returns>RFC Structure to MetaData</returns>
        public string GetStructureMetaDataAsString(string tableName)
        {
            try
            {
                RfcDestination destination = Connection.GetDestination();
                var md = destination.Repository.GetStructureMetadata(tableName);
                return md.ToString();
            }
            catch (RfcBaseException ex)
            {
                string error = SapUtils.ExtractAbapExceptionDetails(ex);
                Log.ErrorFormat("Error in SapDataService.GetStructureMetaDataAsString(): {0}", error);
                throw new Exception(error, ex);
            }
        }

        /// <summary>
        /// Returns the value of an export variable from the SAP Server
        /// </summary>
        /// <param name="functionName">The SAP function module name</param>
        /// <param name="exportParameterName">The export parameter name</param>
        /// <param name="inputParameters">[Optional] Input parameters can be supplied to some functions so that they know where in the export list to output. Pass null (which is the default value) to skip this.</param>
        /// <returns>string</returns>
        public List<string> GetFunctionExportValue(string functionName, string exportParameterName, NameValueCollection inputParameters)
        {
            try
            {
                var outList = new List<string>();
                RfcDestination destination = Connection.GetDestination();
                IRfcFunction function = destination.Repository.CreateFunction(functionName);
                // [optional] input parameters to SAP:
                if (inputParameters != null)
                {
                    foreach (string key in inputParameters.AllKeys)
                        if (!SapConstants.SapAdvancedPropertiesLocalOnly.Contains(key))
                            function.SetValue(key, inputParameters[key]);
                }
                function.Invoke(destination);
                
                var paramValue = function.GetValue(exportParameterName);

                // Only a table export adds values: the first column of each row. A scalar or
                // structure export gives an empty list, though its value is still logged.
                if (paramValue is IRfcTable)
                {
                    foreach (var structure in (IRfcTable) paramValue) outList.Add(structure.GetString(0));
                }
                Log.Info($"SapDataService.GetFunctionExportValue() - Invoked function:{functionName} and retrived value:{paramValue}");

                return outList;
            }
            catch (RfcBaseException ex)
            {
                string error = SapUtils.ExtractAbapExceptionDetails(ex);
                Log.ErrorFormat("Error in SapDataService.GetStructureMetaDataAsString(): {0}", error);
                throw new Exception(error, ex);
            }
        }

        /// <summary>
        /// Returns the RfcContainerMetadata for a table parameter from an SAP Server Function
        /// </summary>
        /// <param name="functionName"></param>
        /// <param name="tableName"></param>
        /// <returns>RfcContainerMetadata</returns>
        public RfcParameterMetadata GetTableMetadata(string functionName, string tableName)
        {
            RfcDestination destination = Connection.GetDestination();
            try
            {
                IRfcFunction function = destination.Repository.CreateFunction(functionName);
                var functionMetadata = function.Metadata;
                Log.Info($"SapDataService.GetTableMetadata() - Queried function:{functionName} and retrived table metadata for {tableName}.");
                // The indexer throws if the name is not a parameter of the function; the result
                // may be any parameter kind, not only a table.
                return functionMetadata[tableName];
            }
            catch (RfcBaseException ex)
            {
                string error = SapUtils.ExtractAbapExceptionDetails(ex);
                Log.ErrorFormat("Error in SapDataService.GetTableMetadata() for function {0}: {1}", functionName, error);
                throw new Exception(error, ex);
            }
        }
    }

}
