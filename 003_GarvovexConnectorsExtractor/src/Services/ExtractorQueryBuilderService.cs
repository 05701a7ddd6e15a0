/*
 * Writes the load-script text for one selected extractor from the custom properties of its
 * TableInfo. Build writes one of two forms. A hierarchy extractor gets a HIERARCHY prefix over
 * fixed node columns, then SQL EXTRACTOR with its hierarchy parameters, then a commented-out
 * text-table variant. Any other extractor gets a full or delta SQL EXTRACTOR statement with an
 * optional WHERE block built by GetConditionsList. Both forms end with commented-out STORE and
 * DROP lines. Preview builds only a SELECT naming the extractor, and BuildWithGeneratedLoad passes
 * the given query string through.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Garvovex.Connectors.Extractor.DataContracts;
using Garvovex.Connectors.SDK.Common.DataContracts;
using Garvovex.Connectors.SDK.Common.Metadata;
using Garvovex.Connectors.SDK.Common.Services;
using log4net;


namespace Garvovex.Connectors.Extractor.Services
{
    /// <summary>
    /// Builds load scripts for SAP extractors.
    /// </summary>
    public class ExtractorQueryBuilderService: DefaultQueryBuilderService
    {
        /// <summary>
        /// Uses the same shared logger name, "Log", as the metadata service.
        /// </summary>
        private ILog _log = LogManager.GetLogger("Log");

        public ExtractorQueryBuilderService()
        {
            
        }

        public override string Build(SourceInfoMetadata sourceInfoMetadata, TableInfo tableInfo, SelectedFieldsInfo selectedFieldsInfo, IEnumerable<string> objectQualifiers = null,
            bool forQDL = false, bool includeTableLabel = true, IConnectionProperties connectionProperties = null, string connectionName = null)
        {
            _log.Info("ExtractorQueryBuilderService.Build()");
            // The hierarchy flag is read first because it decides which key holds the transfer
            // method.
            bool isHierarchy = tableInfo.CustomProperties.GetBooleanValue("isExtractorHierarchy", false);
            // Hierarchy extractors read the transfer method from "TFRMETHOD" and other extractors
            // from "tfrmethod". Both default to "T".
            string method = isHierarchy? tableInfo.CustomProperties.GetStringValue("TFRMETHOD", "T") : tableInfo.CustomProperties.GetStringValue("tfrmethod", "T");
            string language = tableInfo.CustomProperties.GetStringValue("language", "E") ;
            var cnnProperties = new ExtractorConnectionProperties();
            // The language code is looked up in the option list of a fresh
            // ExtractorConnectionProperties to get the name shown in the trailing script comment.
            // A code with no matching option is shown as "n/a".
            string languageName=cnnProperties.LanguageSelectlistInputOptions.FirstOrDefault(p => p.Value == language)?.Name ?? "n/a";
            string logicalsystem = tableInfo.CustomProperties.GetStringValue("logicalsystem");
            // An empty value would shift the statement's KEY VALUE pairs: it is written quoted.
            if (string.IsNullOrEmpty(logicalsystem)) logicalsystem = "''";
            StringBuilder sb = new StringBuilder();
            if (isHierarchy)
            {
                //naming the hierarchy after the first field in table info
                string fieldName = tableInfo.CustomProperties.GetStringValue("hierarchy");
                // The first selected field is used only when the "hierarchy" property is empty,
                // and in that case at least one field must be selected.
                if (String.IsNullOrEmpty(fieldName))
                    fieldName = selectedFieldsInfo.SelectedFieldFullNames[0].FieldName;

                // If no field has this name, hierField is null and the defaults below apply: an
                // empty version and "00000000" for both dates.
                FieldInfo hierField = tableInfo.Fields.FirstOrDefault(f => f.Name == fieldName); 

                string hierarchyVersion = hierField?.CustomProperties.GetStringValue("hierarchyVersion", "") ?? "";
                string dateTo = hierField?.CustomProperties.GetStringValue("DATETO", "00000000") ?? "00000000";
                string dateFrom = hierField?.CustomProperties.GetStringValue("DATEFROM", "00000000") ?? "00000000";
                // Table-level DATETO and DATEFROM properties take precedence over the values read
                // from the field.
                Property dateToProperty = tableInfo.PropertiesList.FirstOrDefault(f => f.Name == "DATETO");
                if(dateToProperty!=null)
                    dateTo = dateToProperty.Value;
                Property dateFromProperty = tableInfo.PropertiesList.FirstOrDefault(f => f.Name == "DATEFROM");
                if (dateFromProperty != null)
                    dateFrom = dateFromProperty.Value;

                // The HIERARCHY prefix builds the tree from the NODEID, PARENTID and NODENAME
                // columns listed in the LOAD below. The SQL EXTRACTOR statement and its parameter
                // lines follow in a fixed order.
                string mainScript = "HIERARCHY(NODEID,PARENTID,NODENAME,,NODENAME,HIERARCHY)\n" +
                "LOAD\n" +
                "NODEID,\n" +
                "INFOOBJECT,\n" +
                "NODENAME,\n" +
                "TLEVEL,\n" +
                "LINK,\n" +
                "PARENTID,\n" +
                "CHILDID,\n" +
                "NEXTID,\n" +
                "DATEFROM,\n" +
                "DATETO,\n" +
                "INTERVL\n" +
                ";\n" +
                $"SQL EXTRACTOR {tableInfo.TableName}\n" +
                "UPDMODE H   // Hierarchy extractor\n" +
                $"TFRMETHOD {method}   // Transfer method (T=tRFC/I=IDoc)\n";
                        
                sb.Append(mainScript);
                string hierarchyScript = $"HIERARCHY {fieldName}\n";
                // Only a leading space is checked. A name such as " H1" is written as "HIERARCHY [
                // H1]" so that the space is kept.
                if (fieldName.StartsWith(" "))
                {
                    hierarchyScript = $"HIERARCHY [{fieldName}] // Spaces are included in hierarchy name\n";
                }
                sb.Append(hierarchyScript);
                // The HIERVERSION line is written only when a version is known.
                if (hierarchyVersion.Length > 0)
                    sb.Append($"HIERVERSION {hierarchyVersion}\n");
                // The node load ends here with HIERTABLE E1RSHND and the terminating ";".
                // Everything after that is commented out, so the script runs without it.
                string afterLoad = $"HIERLANGUAGE {language}   // {languageName}\n" +
                                   $"DATETO {dateTo}\n" +
                                   $"DATEFROM {dateFrom}\n" +
                                   $"HIERTABLE E1RSHND\n" +
                                   $"LOGSYS {logicalsystem}\n" +
                                   ";\n" +
                                   $"//STORE * FROM [{tableInfo.TableName}] INTO [LIB://FolderConnection/HIER_{tableInfo.TableName}.qvd];\n" +
                                   $"//DROP TABLE [{tableInfo.TableName}];\n\n\n" +
                                   "//// Uncomment this part to get text information for the hierarchy\n" +
                                   $"//[{tableInfo.TableName}_TEXT]:\n" +
                                   "//LOAD\n//INFOOBJECT,\n//NODENAME,\n//TXTSH\n//;\n" +
                                   $"//SQL EXTRACTOR {tableInfo.TableName}\n" +
                                   "//UPDMODE H   // Hierarchy extractor\n" +
                                   $"//TFRMETHOD {method}   // Transfer method (T=tRFC/I=IDoc)\n";
                                   
                sb.Append(afterLoad);
                // The text variant repeats the same name, version, language, date and LOGSYS
                // values behind "//". Uncommenting it therefore loads texts for the same
                // hierarchy, with HIERTABLE E1RSHFT instead.
                string hierarchyScript2 = $"//HIERARCHY {fieldName}\n";
                if (fieldName.StartsWith(" "))
                {
                    hierarchyScript2 = $"//HIERARCHY [{fieldName}] // Spaces are included in hierarchy name\n";
                }

                sb.Append(hierarchyScript2);
                if (hierarchyVersion.Length > 0)
                {
                    sb.Append($"//HIERVERSION {hierarchyVersion}\n");
                }

                string afterLoad2 = $"//HIERLANGUAGE {language}   // {languageName}\n" +
                                    $"//DATETO {dateTo}\n" +
                                    $"//DATEFROM {dateFrom}\n" +
                                    $"//HIERTABLE E1RSHFT\n" +
                                    $"//LOGSYS {logicalsystem}\n" +
                                    "//;\n" +
                                    $"//STORE * FROM [{tableInfo.TableName}_TEXT] INTO [LIB://FolderConnection/HIER_{tableInfo.TableName}_TEXT.qvd];\n" +
                                    $"//DROP TABLE [{tableInfo.TableName}_TEXT];\n";
                                   
                sb.Append(afterLoad2);
            }
            else
            {
                string customselect = GetConditionsList(tableInfo);
                // A WHERE block is added only when conditions exist. The statement's ";" follows
                // it directly, e.g. "WHERE\nA EQ 1\n;".
                if (customselect.Length > 0)
                    customselect = $"WHERE\n{customselect}\n";
                string methodSelect = "T=tRFC";
                // Only "I" is labelled IDoc. Any other method is labelled tRFC in the comment, but
                // it is still written as-is after TFRMETHOD.
                if (method == "I")
                    methodSelect = "I=IDoc";
                bool isDelta = tableInfo.CustomProperties.GetBooleanValue("isDelta", false);
                string NonHierarchyScript = "";
                // Without delta support the script has one UPDMODE F line. With delta support
                // UPDMODE F stays active, the C, D and R modes and the resend options appear as
                // commented alternatives, and STORE lines for INIT and time-stamped DELTA files
                // are added.
                if (!isDelta)
                {
                    NonHierarchyScript = $"SQL EXTRACTOR {tableInfo.TableName}\n" +
                                         $"TFRMETHOD {method}   // Transfer method ({methodSelect})\n" +
                                         "UPDMODE F    // Full extractor\n" +
                                         $"EXTRLANGUAGE {language}   // {languageName}\n" +
                                         $"LOGSYS {logicalsystem}\n" +
                                         $"{customselect};\n\n" +
                                         $"//STORE * FROM [{tableInfo.TableName}] INTO [LIB://FolderConnection/FULL_{tableInfo.TableName}.qvd];\n" +
                                         $"//DROP TABLE [{tableInfo.TableName}];\n\n" +
                                         "//*****";
                }
                else
                {
                    NonHierarchyScript = $"SQL EXTRACTOR {tableInfo.TableName}\n" +
                                         $"TFRMETHOD {method}   // Transfer method ({methodSelect})\n" +
                                         "UPDMODE F      // Full extractor\n" +
                                         "//UPDMODE C    // Initial extraction, to be followed by delta extractions\n" +
                                         "//UPDMODE D    // Delta extraction\n" +
                                         "//UPDMODE R    // Delta repeat (resend the most recent delta load)\n" +
                                         "//INITRNR <NR> // Resend extraction (for IDoc Transfer Method)\n" +
                                         "//IDOC <NR>    // Resend single IDoc\n" +
                                         $"EXTRLANGUAGE {language}   // {languageName}\n" +
                                         $"LOGSYS {logicalsystem}\n" +
                                         $"{customselect};\n\n" +
                                         $"//STORE * FROM [{tableInfo.TableName}] INTO [LIB://FolderConnection/FULL_{tableInfo.TableName}.qvd];\n" +
                                         $"//STORE * FROM [{tableInfo.TableName}] INTO [LIB://FolderConnection/INIT_{tableInfo.TableName}.qvd];\n" +
                                         "//LET vDate=Replace(now(),':','');\n" +
                                         $"//STORE * FROM [{tableInfo.TableName}] INTO [LIB://FolderConnection/DELTA_{tableInfo.TableName}$(vDate).qvd];\n" +
                                         $"// DROP TABLE [{tableInfo.TableName}];\n\n" +
                                         "//*****";
                }

                sb.Append(NonHierarchyScript);
                
                

            }
            // Exactly one of the two forms has been appended, so the result is a single script.
            return sb.ToString();
        }

        /// <summary>
        /// Attempts to mimic how the QDL sends Conditions to the Extractor driver
        /// </summary>
        /// <param name="tableInfo"></param>
        /// <returns></returns>
        private string GetConditionsList(TableInfo tableInfo)
        {

            // Joins the elements of one condition with ", " and separate conditions with ",\n",
            // turning each "|" into a space. For example, conditions ["A|EQ|1","B|EQ|2"] and
            // ["C|GT|5"] give "A EQ 1, B EQ 2,\nC GT 5".
            string customselect = "";
            bool firstElementOfFirstCondition = true;
            // Each sub-property of "Conditions" is one condition, and each of its sub-properties
            // is one element.
            Property conditionsProperty = tableInfo.PropertiesList.FirstOrDefault(f => f.Name == "Conditions");
            if(conditionsProperty==null)
                return "";  //No conditions

            foreach (Property conditionProperty in conditionsProperty.SubPropertyList)
            {
                int numElements=conditionProperty.SubPropertyList.Count;  
                string begL = "";
                // After the first condition has written an element, the flag is false here, so the
                // next condition starts with ",\n".
                if (!firstElementOfFirstCondition)
                    begL = ",\n";
                // The flag is set back to true so that the first element of this condition gets no
                // ", " before it.
                firstElementOfFirstCondition = true;
                foreach (Property cond in conditionProperty.SubPropertyList)
                {
                    customselect += begL;
                    // The separator between conditions is written once, before the first element
                    // only.
                    begL = "";
                    if (!firstElementOfFirstCondition)
                        customselect += ", ";

                    customselect += cond.Value.Replace("|", " ");
                    firstElementOfFirstCondition = false;
                }
            }
            return customselect;

        }
        /// <summary>
        /// Builds a minimal query naming the selected extractor (table) for data preview.
        /// </summary>
        /// <param name="sourceInfoMetadata"></param>
        /// <param name="tableInfo"></param>
        /// <param name="selectedFieldsInfo"></param>
        /// <param name="objectQualifiers"></param>
        /// <returns></returns>
        public override string BuildForPreview(SourceInfoMetadata sourceInfoMetadata, TableInfo tableInfo, SelectedFieldsInfo selectedFieldsInfo, IEnumerable<string> objectQualifiers = null, int rowsToLoad = -1)
        {
           
            StringBuilder selectCoreSql = new StringBuilder();
            // Only the extractor name in brackets is emitted, e.g. "SELECT [2LIS_11_VAHDR]". The
            // selected fields and rowsToLoad are not used.
            selectCoreSql.AppendLine("SELECT " + "[" + tableInfo.TableName + "]");
     
            return selectCoreSql.ToString();
        }

        /// <summary>
        /// Declared with new, so this version returns null only when called through an
        /// ExtractorQueryBuilderService reference. A call through the base type runs the base
        /// implementation.
        /// </summary>
        public new string BuildLoadScriptSelect(SourceInfoMetadata sourceInfoMetadata, TableInfo tableInfo, SelectedFieldsInfo selectedFieldsInfo, IEnumerable<string> objectQualifiers = null)
        {
            return null;
        }

        public override string BuildWithGeneratedLoad(IConnectionProperties connectionProperties, SourceInfoMetadata sourceInfoMetadata, IEnumerable<GenerateScriptSelectionInfo> generateScriptSelectionInfoList, string queryString, IList<QueryBuilderInfo> queryBuilderInfoList = null, bool forQDL=false)
        {
            _log.Info("ExtractorQueryBuilderService.BuildWithGeneratedLoad()");
            // The given query string is returned unchanged, and the selection list and builder
            // infos are ignored.
            return queryString;
        }

        public override bool ShowIncludeLoadStatement(IConnectionProperties connectionProperties)
        {
            // This returns true for every connection.
            return true;
        }

        public override bool GeneratesCustomLoadStatement(IConnectionProperties connectionProperties)
        {
            // This returns false for every connection.
            return false;
        }
    }
}
