/*
 * Reflects over data-contract classes to describe their members for TypeScript generation.
 * GetDataContractTypes and GetResponseTypes scan the assembly that defines ConnectionProperties
 * for classes marked with DataContract. GetDataMemberTypeScriptInfo maps each DataMember property
 * to a TypeScriptMetadata record. GetRequiredTypes follows the records' type references
 * transitively, using the data-contract list as its lookup table.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using Garvovex.Connectors.SDK.Common.Commands;
using Garvovex.Connectors.SDK.Common.DataContracts;

namespace Garvovex.Connectors.SDK.Common.Utilities
{
    public class CodeGenerationUtils
    {
        /// <summary>
        /// Returns the Name from the DataMember attribute of each public instance property that has
        /// one, in the order reflection returns the properties; unlike GetDataMemberTypeScriptInfo,
        /// non-public properties are not seen here.
        /// </summary>
        public static IList<string> GetDataMemberNames(Type modelType)
        {
            var memberNamesList = new List<string>();
            var modelTypeProperties = modelType.GetProperties(BindingFlags.Instance | BindingFlags.Public);
            foreach (var propertyInfo in modelTypeProperties)
            {
                var attributes = propertyInfo.GetCustomAttributes(typeof(DataMemberAttribute), false);
                if (attributes.Length > 0)
                {
                    // Inherited attributes are not searched, and only the first match is read.
                    var attribute = (DataMemberAttribute)attributes[0];
                    memberNamesList.Add(attribute.Name);
                }
            }
            
            return memberNamesList;
        }
        
        /// <summary>
        /// For an enum, each value name becomes an entry of kind Enum with no type name. For a
        /// class, public and non-public instance properties with DataMember are classified by the
        /// chain below. A property that matches no branch, such as a float or decimal not found
        /// among dataContractTypes, stays Any with an empty type name.
        /// </summary>
        public static IList<TypeScriptMetadata> GetDataMemberTypeScriptInfo(Type modelType, IList<Type> dataContractTypes)
        {
            var memberNames = new List<TypeScriptMetadata>();
            if (modelType.IsSubclassOf(typeof(Enum)))
            {
                foreach (var item in modelType.GetEnumValues())
                {
                    memberNames.Add(new TypeScriptMetadata(item.ToString(), TypeScriptDataType.Enum, string.Empty, null));
                }
            }
            else
            {
                var modelTypeProperties = modelType.GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                foreach (var propertyInfo in modelTypeProperties)
                {
                    var attributes = propertyInfo.GetCustomAttributes(typeof(DataMemberAttribute), false);
                    if (attributes.Length > 0)
                    {
                        var attribute = (DataMemberAttribute)attributes[0];
                        var dataType = TypeScriptDataType.Any; 
                        var typeName = string.Empty;
                        Type typeReference = null;
                        // String is tested before the IEnumerable branch because string implements
                        // IEnumerable; otherwise string members would become arrays.
                        if (propertyInfo.PropertyType.Equals(typeof(string)))
                        {
                            dataType = TypeScriptDataType.String;
                        }
                        else if (propertyInfo.PropertyType.Equals(typeof(bool)))
                        {
                            dataType = TypeScriptDataType.Boolean;

                        }
                        else if (propertyInfo.PropertyType.Equals(typeof(int)) || propertyInfo.PropertyType.Equals(typeof(long)) || propertyInfo.PropertyType.Equals(typeof(short)) || propertyInfo.PropertyType.Equals(typeof(double)))
                        {
                            dataType = TypeScriptDataType.Number;
                        }
                        else if (propertyInfo.PropertyType.GetInterface("IEnumerable") != null)
                        {

                            dataType = TypeScriptDataType.Array;
                            typeName = "any";
                            // For generic collections only the first type argument is used. An
                            // element type that is not string, bool or a number becomes a
                            // reference, so it is pulled into the required types.
                            if (propertyInfo.PropertyType.IsGenericType)
                            {
                                // For a dictionary this is the key type, so Dictionary<string, X>
                                // becomes an array of "string".
                                Type subType = propertyInfo.PropertyType.GetGenericArguments().FirstOrDefault();
                                if (subType != null)
                                {
                                    if (subType.Equals(typeof(string)))
                                    {
                                        typeName = "string";
                                    }
                                    else if (subType.Equals(typeof(bool)))
                                    {
                                        typeName = "boolean";
                                    }
                                    else if (subType.Equals(typeof(int)) || subType.Equals(typeof(long)) || subType.Equals(typeof(short)) || subType.Equals(typeof(double)))
                                    {
                                        typeName = "number";
                                    }
                                    else
                                    {
                                        // The plain CLR name is used without the nesting prefix
                                        // applied below, and the reference is set even when the
                                        // element type is not in dataContractTypes.
                                        typeReference = subType;
                                        typeName = subType.Name;
                                    }
                                }
                            }
                            else if (propertyInfo.PropertyType.IsArray)
                            {
                                // An array type's Name ends in "[]", so "Order[]" trims to
                                // "Order"; a reference is set only when a data contract with that
                                // exact simple name exists.
                                typeName = propertyInfo.PropertyType.Name.TrimEnd('[', ']');
                                typeReference = dataContractTypes.FirstOrDefault(dct => dct.Name == typeName);
                            }

                        }
                        else if (dataContractTypes != null)
                        {
                            var generatedType = dataContractTypes.FirstOrDefault(dct => dct.Equals(propertyInfo.PropertyType));
                            // A member typed by a generic parameter, as T in Wrapper<T> where T :
                            // Base, is resolved through the first constraint of the declaring
                            // type's first generic argument, matched by simple name.
                            if (generatedType == null && propertyInfo.PropertyType.IsGenericParameter)
                            {
                                var genericArguments = propertyInfo.DeclaringType.GetGenericArguments();

                                if (genericArguments.Length > 0)
                                {
                                    var constraints = genericArguments[0].GetGenericParameterConstraints();

                                    if (constraints.Length > 0)
                                    {
                                        generatedType = dataContractTypes.FirstOrDefault(dct => dct.Name == constraints[0].Name);
                                    }
                                }
                            }
                            if (generatedType != null)
                            {
                                dataType = TypeScriptDataType.Interface;
                                typeReference = generatedType;
                                // Nested classes are prefixed with their declaring class, so
                                // Outer.Inner becomes "OuterInner" and two nested classes with the
                                // same simple name under different outer classes get different
                                // names.
                                typeName = generatedType.IsNested ? generatedType.DeclaringType.Name + generatedType.Name : generatedType.Name;
                            }
                        }




                        memberNames.Add(new TypeScriptMetadata(attribute.Name, dataType, typeName, typeReference));
                    }
                }
            }

            return memberNames;
        }

        /// <summary>
        /// Get all data contract types (does not include types derived from Commands.DataContractResponse).
        /// </summary>
        public static IList<Type> GetDataContractTypes()
        {
            var modelTypes = new List<Type>();
            var modelType = typeof(ConnectionProperties);
            // Only the assembly defining ConnectionProperties is scanned, and DataContract must
            // sit directly on the type because inherited attributes are not searched.
            var modelTypeAssembly = Assembly.GetAssembly(modelType);

            var allTypes = modelTypeAssembly.GetTypes();
            foreach (var type in allTypes)
            {
                var attributes = type.GetCustomAttributes(typeof(DataContractAttribute), false);
                if (attributes.Length > 0 && !type.IsSubclassOf(typeof(DataContractResponse)))
                {
                    modelTypes.Add(type);
                }

            }

            return modelTypes;
        }

        /// <summary>
        /// Get nested response types, the Info response and all types that implement ICommandRequestParameters interface
        /// </summary>
        public static IList<Type> GetResponseTypes()
        {
            var responseTypes = new List<Type>();

            var modelType = typeof(ConnectionProperties);
            var modelTypeAssembly = Assembly.GetAssembly(modelType);

            var allTypes = modelTypeAssembly.GetTypes();
            foreach (var type in allTypes)
            {
                var attributes = type.GetCustomAttributes(typeof(DataContractAttribute), false);
                if (attributes.Length > 0)
                {
                    // A top-level response class other than Info is skipped even though it carries
                    // DataContract.
                    if (type.IsSubclassOf(typeof(DataContractResponse)))
                    {
                        if (type.IsNested)
                        {
                            responseTypes.Add(type);
                        }
                        else if (type.Equals(typeof(Info)))
                        {
                            responseTypes.Add(type);
                        }
                    }
                    else if (typeof(ICommandRequestParameters).IsAssignableFrom(type))
                    {
                        responseTypes.Add(type);
                    }
                }

            }

            return responseTypes;
        }

        /// <summary>
        /// The starting types appear in the result only if some member refers to them. The HashSet
        /// removes duplicates and stops the walk on cycles, and the list follows the set's
        /// enumeration order. dataContractTypes must not be null, since AddRequiredTypes filters it
        /// directly.
        /// </summary>
        public static IList<Type> GetRequiredTypes(IList<Type> typesToCheckList, IList<Type> dataContractTypes)
        {
            var requiredTypes = new HashSet<Type>();
            AddRequiredTypes(requiredTypes, typesToCheckList, dataContractTypes);

            return requiredTypes.ToList();
        }


        private static void AddRequiredTypes(HashSet<Type> requiredTypes, IList<Type> typesToCheckList, IList<Type> dataContractTypes)
        {
            foreach (var type in typesToCheckList)
            {
                var properties = GetDataMemberTypeScriptInfo(type, dataContractTypes);
                var nestedTypes = new List<Type>();
                foreach (var tcm in properties)
                {
                    // A type already in the set is neither re-added nor walked again, so each type
                    // is visited once even when references form a cycle.
                    if (tcm.TypeReference != null && !requiredTypes.Contains(tcm.TypeReference))
                    {
                        requiredTypes.Add(tcm.TypeReference);
                        nestedTypes.Add(tcm.TypeReference);
                        // Subclasses are added because a member typed as a base class can hold a
                        // derived data contract: a reference to Shape also adds Circle and Square
                        // if they are listed.
                        dataContractTypes.Where(pi => pi.IsSubclassOf(tcm.TypeReference)).ToList().ForEach(subclassType =>
                        {
                            if (!requiredTypes.Contains(subclassType))
                            {
                                requiredTypes.Add(subclassType);
                                nestedTypes.Add(subclassType);
                            }
                        });
                    }
                }
                // Recursion runs once per checked type over only the types newly found for it,
                // making the walk depth-first.
                AddRequiredTypes(requiredTypes, nestedTypes, dataContractTypes);
            }
        }

        /// <summary>
        /// Upper-cases the first character and keeps the rest, e.g. "tableName" gives "TableName";
        /// null, empty or whitespace-only input is returned unchanged.
        /// </summary>
        public static string ToProperCaseName(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                return name;
            }
            return name[0].ToString().ToUpper() + name.Substring(1);
        }
    }

    /// <summary>
    /// Read-only outside the class: Name is the serialized member or enum value name, DataType the
    /// TypeScript kind, TypeName the element or interface name where one applies, and TypeReference
    /// the CLR type GetRequiredTypes follows, or null.
    /// </summary>
    public class TypeScriptMetadata
    {
        public TypeScriptMetadata(string name, TypeScriptDataType dataType, string typeName, Type typeReference)
        {
            Name = name;
            DataType = dataType;
            TypeName = typeName;
            TypeReference = typeReference;
        }

        public string Name { get; private set; }
        public TypeScriptDataType DataType { get; private set; }
        public string TypeName { get; private set; }
        public Type TypeReference { get; private set; }
    }
}
