/*
 * Turns each XML file in a data folder into one typed object and gathers per-file errors and
 * warnings. Parse walks the files, calls ParseSingleFile on each, and keeps objects with unique
 * IDs that are enabled. ParseSingleFile calls the subclass's ParseXml. When Global.ValidateXmls is
 * on, it then checks the object by reflection with IsValid. Errors found during validation go into
 * the temp lists, which are flushed into one combined message per file. Exceptions are turned into
 * messages that give the mod, path, XML element path and line where known.
 */
namespace BelnoFen.GameEngine.Common.Xml
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Reflection;
    using System.Xml;
    using System.Xml.Linq;
    using BelnoFen.GameEngine.Common.Logging;
    using BelnoFen.GameEngine.Common.Primitives;
    using BelnoFen.GameEngine.Common.VirtualFileSystem;
    using BelnoFen.GameEngine.Common.Xml.Exceptions;
    using BelnoFen.GameEngine.Common.Xml.Validation;
    using BelnoFen.GameEngine.Common.Xml.XmlDataObjects;
    using JetBrains.Annotations;

    public abstract class BaseXmlParser<TObject, TProvider>
        where TObject : BaseXmlObject
        where TProvider : BaseXmlDataProvider
    {
        protected readonly TProvider provider;

        /// <summary>
        /// Scratch lists for the file being parsed. Parse creates them and sets them to null
        /// afterwards, so ParseSingleFile and IsValid rely on running inside Parse.
        /// </summary>
        protected List<string> tempErrorsList;

        protected List<string> tempWarningsList;

        protected BaseXmlParser(TProvider provider)
        {
            this.provider = provider;
        }

        [NotNull]
        protected abstract string DataFolder { get; }

        public IDictionary<string, TObject> Parse(
            XmlFilesProvider xmlFilesProvider,
            ICollection<string> errorsList,
            ICollection<string> warningsList)
        {
            // IDs compare case-insensitively, so "Tank" and "tank" count as duplicates.
            var result = new Dictionary<string, TObject>(StringComparer.OrdinalIgnoreCase);

            var files = xmlFilesProvider.GetFolder(DataFolder);

            tempErrorsList = new List<string>();
            tempWarningsList = new List<string>();

            // Clears the shared last-checked element so an error is not blamed on an element from
            // an earlier parse.
            XElementWrapper.LastCheckedElement = null;
            foreach (var file in files)
            {
                var virtualFile = file.VirtualFile;

                var xDocument = file.XDocument;

                var xmlObject = ParseSingleFile(
                    xDocument,
                    virtualFile,
                    errorsList,
                    warningsList);

                if (xmlObject == null)
                {
                    // ParseSingleFile has already logged the exception's message; this adds a
                    // second, generic line for the file.
                    errorsList.Add("Unable to parse xml file: " + virtualFile);
                    continue;
                }

                // The first file with an ID wins; later ones are reported and dropped. This check
                // comes before the IsEnabled check, so a disabled duplicate still produces an
                // error.
                if (result.ContainsKey(xmlObject.ID))
                {
                    errorsList.Add("Already parsed xml object with ID=" + xmlObject.ID);
                    continue;
                }

                // Disabled objects are left out of the result, so their ID stays free for a later
                // file.
                if (!xmlObject.IsEnabled)
                {
                    Global.Logger.Write(
                        "Xml file " + virtualFile.Path + " is ignored",
                        LogSeverity.Info);
                    continue;
                }

                lock (result)
                {
                    result.Add(xmlObject.ID, xmlObject);
                }
            }

            // Set back to null so the lists are not kept after parsing.
            tempWarningsList = null;
            tempErrorsList = null;

            return result;
        }

        public TObject ParseSingleFile(
            [NotNull] XDocument xDocument,
            [NotNull] VirtualFile virtualFile,
            [NotNull] ICollection<string> errorsList,
            [NotNull] ICollection<string> warningsList)
        {
            try
            {
                // ParseXml builds the object from the root element; any exception thrown there or
                // during validation is handled by the catch blocks below.
                var xmlObject = ParseXml(new XElementWrapper(xDocument.Root));

                // This mismatch goes into the per-file block. The check at the end adds it once
                // more as a separate entry.
                if (xmlObject.ID != virtualFile.NameWithoutExtension)
                {
                    tempErrorsList.Add(
                        string.Format(
                            "In-file ID ({0}) is not same as filename",
                            xmlObject.ID));
                }

                if (Global.ValidateXmls)
                {
                    // The return value is not used; results arrive only through the temp lists.
                    IsValid(xmlObject, null);
                }

                if (tempErrorsList.Count > 0)
                {
                    // All temp messages for a file become one entry, and the lists are cleared so
                    // the next file starts empty.
                    errorsList.Add(Format(virtualFile, tempErrorsList));
                    tempErrorsList.Clear();
                }

                if (tempWarningsList.Count > 0)
                {
                    warningsList.Add(Format(virtualFile, tempWarningsList));
                    tempWarningsList.Clear();
                }

                if (xmlObject.ID != virtualFile.NameWithoutExtension)
                {
                    errorsList.Add(
                        string.Format(
                            "\"{0}\\{1}\":{2}    In-file ID ({3}) is not same as filename",
                            virtualFile.ModName,
                            virtualFile.Path,
                            Environment.NewLine,
                            xmlObject.ID));
                }

                return xmlObject;
            }
            catch (BaseXElementException ex)
            {
                // These exceptions carry their own line info and element path.
                errorsList.Add(GetErrorMessage(virtualFile, ex, ex.XmlLineInfo, ex.XmlPath));
                return null;
            }
            catch (Exception ex)
            {
                // For other exceptions, the last element XElementWrapper checked is the best guess
                // at the failing location. If there is none, the message has no location.
                var lastCheckedElement = XElementWrapper.LastCheckedElement;
                if (lastCheckedElement == null)
                {
                    errorsList.Add(GetErrorMessage(virtualFile, ex));
                }
                else
                {
                    var lineInfo = lastCheckedElement.XmlLineInfo;
                    errorsList.Add(GetErrorMessage(virtualFile, ex, lineInfo, lastCheckedElement.XmlPath));
                }

                return null;
            }
            finally
            {
                // Reset after every file, whether it succeeded or failed, so the next file does
                // not inherit a stale element or the messages of a file that threw.
                XElementWrapper.LastCheckedElement = null;
                tempErrorsList?.Clear();
                tempWarningsList?.Clear();
            }
        }

        private static string Format(
            VirtualFile virtualFile,
            [NotNull] List<string> list)
        {
            // Mod "Core", path "Units/Tank.xml" and errors a and b give "Core\Units/Tank.xml":
            // then on new lines "    1) a," and "    2) b".
            return string.Format(
                "\"{0}\\{1}\":{2}{3}",
                virtualFile.ModName,
                virtualFile.Path,
                Environment.NewLine,
                string.Join(
                    "," + Environment.NewLine,
                    list.Select((str, index) => "    " + (index + 1) + ") " + str)
                        .ToArray()));
        }

        [NotNull]
        private static string GetErrorMessage(
            [NotNull] VirtualFile virtualFile,
            [NotNull] Exception ex)
        {
            return string.Format(
                "\"{0}\\{1}\":{2}{3}",
                virtualFile.ModName,
                virtualFile.Path,
                Environment.NewLine,
                ex.Message);
        }

        [NotNull]
        private static string GetErrorMessage(
            [NotNull] VirtualFile virtualFile,
            [NotNull] Exception ex,
            [CanBeNull] IXmlLineInfo xmlLineInfo,
            [NotNull] string xmlPath)
        {
            return string.Format(
                "\"{0}\\{1}\" > {5} line {4}:{2}{3}",
                virtualFile.ModName,
                virtualFile.Path,
                Environment.NewLine,
                ex.Message,
                xmlLineInfo != null
                    ? xmlLineInfo.LineNumber.ToString(CultureInfo.InvariantCulture)
                    : "unknown",
                xmlPath);
        }

        protected abstract TObject ParseXml(XElementWrapper el);

        /// <summary>
        /// Walks an object graph through public fields and properties and adds an error to
        /// tempErrorsList for each problem. It returns false if anything below was invalid and does
        /// not stop at the first failure.
        /// </summary>
        private bool IsValid(object obj, string parentFieldName, bool isNullValueAllowed = false)
        {
            var valid = true;

            if (obj == null)
            {
                // A null is accepted only when the field or property has XmlAllowNullValue.
                // Otherwise the error names the field; for the root object the name is null.
                if (isNullValueAllowed)
                {
                    return true;
                }

                tempErrorsList.Add("Value is empty: " + parentFieldName);
                return false;
            }

            var type = obj.GetType();

            // Strings are accepted as they are; this check must come before the IEnumerable check
            // because string is enumerable.
            if (type == typeof(string))
            {
                return true;
            }

            // iterate through collection
            if (typeof(IEnumerable).IsAssignableFrom(type))
            {
                // Items are checked under the collection's field name, but isNullValueAllowed is
                // not passed on, so a null item is an error even where the field allows null.
                // Dictionary entries are KeyValuePair structs, so their Key and Value are checked
                // through the property pass.
                foreach (var o in (IEnumerable)obj)
                {
                    if (!IsValid(o, parentFieldName))
                    {
                        valid = false;
                    }
                }

                return valid;
            }

            // validate as XML resources
            if (obj is BaseXmlFileResource xmlResourceObject)
            {
                // A resource whose file is not available fails, and the error shows the field name
                // and full path.
                if (!xmlResourceObject.IsAvailable())
                {
                    tempErrorsList.Add(
                        $"file not found: {parentFieldName}=\"{xmlResourceObject.FullPath}\"");
                    return false;
                }

                return true;
            }

            // special validation
            var specialValidateResult = SpecialFieldValidate(obj);
            // A non-null hook result ends validation of this object; null lets the reflection walk
            // go on.
            if (specialValidateResult != null)
            {
                return specialValidateResult.Value;
            }

            // enumerate through all field
            var fields = type.GetFields(BindingFlags.Public | BindingFlags.Instance);
            foreach (var fieldInfo in fields)
            {
                var fieldType = fieldInfo.FieldType;
                if (fieldType.IsGenericType
                    && fieldType.GetGenericTypeDefinition() == typeof(Nullable<>))
                {
                    // get the nullable type
                    fieldType = fieldType.GetGenericArguments()[0];
                }

                // Only complex types are got through recursion.
                //              Do not proceed with simple values; string is an exception.
                if (!(fieldType.IsClass || fieldType.IsInterface
                      || fieldType.IsValueType && !fieldType.IsPrimitive && !fieldType.IsEnum))
                {
                    continue;
                }

                // Field can have NotValidate attribute that means do not validate this
                if (fieldInfo.GetCustomAttributes(typeof(XmlNotValidate), true).Length != 0)
                {
                    continue;
                }

                // Specific external code can declare that null value is valid for the field
                var isFieldNullValueAllowed =
                    fieldInfo.GetCustomAttributes(typeof(XmlAllowNullValue), true).Length != 0;

                if (!IsValid(fieldInfo.GetValue(obj), fieldInfo.Name, isFieldNullValueAllowed))
                {
                    valid = false;
                }
            }

            //skip Vectors
            if (obj is Vector2F
                || obj is Vector2D
                || obj is Vector2Int
                || obj is Vector2Ushort)
            {
                return valid;
            }

            // Properties are not filtered by type. Each getter runs, and an exception from it
            // reaches the catch in ParseSingleFile.
            var properties = type.GetProperties(BindingFlags.Public | BindingFlags.Instance);
            foreach (var propertyInfo in properties)
            {
                if (propertyInfo.GetCustomAttributes(typeof(XmlNotValidate), true).Length != 0)
                {
                    continue;
                }

                // Specific external code can declare that null value is valid for the field
                var isPropertyNullValueAllowed =
                    propertyInfo.GetCustomAttributes(typeof(XmlAllowNullValue), true).Length != 0;

                var val = propertyInfo.GetValue(obj);
                if (!IsValid(val, propertyInfo.Name, isPropertyNullValueAllowed))
                {
                    valid = false;
                }
            }

            return valid;
        }

        /// <summary>
        /// Subclasses return null to let IsValid go on, or true or false to decide the result for
        /// that object themselves.
        /// </summary>
        [ContractAnnotation("null => null")]
        protected abstract bool? SpecialFieldValidate(object obj);
    }
}
