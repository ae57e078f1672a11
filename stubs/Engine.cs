// Stand-in for the TestStand 2021 engine (NationalInstruments.TestStand.Interop.API): a plain stand-in
// for the host program, with only the members MigrationTool calls. Property-object files are kept in
// the stand-in's own text form, which PropertyObjectText describes.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using NationalInstruments.TestStand.Interop.API.Support;

namespace NationalInstruments.TestStand.Interop.API
{
    public enum TypeConflictHandlerTypes
    {
        ConflictHandler_Error = 0,
        LoadAllTypes = 3,
        SetNewGUIDFlag = 0x10000
    }

    public enum PropertyValueTypes
    {
        PropValType_Number = 0,
        PropValType_String = 1,
        PropValType_Boolean = 2,
        PropValType_Object = 3,
        PropValType_Array = 4
    }

    public enum FileLoadOptions
    {
        IncludeSourcePathForIncludes = 0x1
    }

    public enum FileSaveOptions
    {
        WriteWithUserDefinedTypes = 0x1
    }

    public enum PropertyObjectFileTypes
    {
        PropertyObjectFileType_SequenceFile = 0,
        PropertyObjectFileType_StationGlobals = 1,
        PropertyObjectFileType_UserList = 2,
        PropertyObjectFileType_Generic = 3,
        PropertyObjectFileType_TypePaletteDefinitionFile = 4
    }

    public enum TestStandPaths
    {
        CommonAppData = 0
    }

    public enum TokenCode
    {
        UnescapedString = 0,
        FormattedString = 1,
        Identifier = 2,
        Number = 3,
        Operator = 4
    }

    public enum EscapeOptions
    {
        None = 0,
        UrlEscape = 0x1
    }

    /// <summary>
    /// A TestStand user.
    /// </summary>
    public class User
    {
        public string LoginName { get; private set; }

        public User(string loginName)
        {
            LoginName = loginName;
        }
    }

    /// <summary>
    /// Facts about a file on disk.
    /// </summary>
    public class FileInformation
    {
        public bool FileExists { get; internal set; }
        public bool IsPropertyObjectFile { get; internal set; }
        public PropertyObjectFileTypes PropertyObjectFileType { get; internal set; }
    }

    /// <summary>
    /// The type of a property object.
    /// </summary>
    public class PropertyObjectType
    {
        public PropertyValueTypes ValueType { get; internal set; }
        public string TypeName { get; internal set; }
    }

    /// <summary>
    /// The types a property-object file uses; the stand-in's files define none.
    /// </summary>
    public class TypeUsageList
    {
        public int NumTypes
        {
            get
            {
                return 0;
            }
        }

        public PropertyObject GetTypeDefinition(int index)
        {
            throw new ArgumentOutOfRangeException("index");
        }
    }

    /// <summary>
    /// A property object: a container, a string (with a type name such as Expression), a number or an array.
    /// Lookup strings are dotted sub-property names.
    /// </summary>
    public class PropertyObject
    {
        internal string mName = "";
        internal PropertyValueTypes mValueType;
        internal string mTypeName = "";
        internal string mString = "";
        internal double mNumber;
        internal List<PropertyObject> mChildren = new List<PropertyObject>();

        internal PropertyObject(PropertyValueTypes valueType, string name)
        {
            mValueType = valueType;
            mName = name;
        }

        internal IEnumerable<PropertyObject> Children
        {
            get
            {
                return mChildren;
            }
        }

        public PropertyObjectType Type
        {
            get
            {
                return new PropertyObjectType { ValueType = mValueType, TypeName = mTypeName };
            }
        }

        private PropertyObject Find(string lookupString, bool insertIfMissing)
        {
            PropertyObject current = this;
            if (lookupString.Length == 0)
            {
                return current;
            }
            foreach (string name in lookupString.Split('.'))
            {
                PropertyObject child = current.mChildren.Find(c => string.Equals(c.mName, name, StringComparison.OrdinalIgnoreCase));
                if (child == null)
                {
                    if (!insertIfMissing)
                    {
                        throw new COMException("Unknown variable or property name '" + lookupString + "'.");
                    }
                    child = new PropertyObject(PropertyValueTypes.PropValType_Object, name);
                    current.mChildren.Add(child);
                }
                current = child;
            }
            return current;
        }

        public bool Exists(string lookupString, int options)
        {
            try
            {
                Find(lookupString, false);
                return true;
            }
            catch (COMException)
            {
                return false;
            }
        }

        public PropertyObject GetPropertyObject(string lookupString, int options)
        {
            return Find(lookupString, false);
        }

        public void DeleteSubProperty(string lookupString, int options)
        {
            int dot = lookupString.LastIndexOf('.');
            PropertyObject parent = dot < 0 ? this : Find(lookupString.Substring(0, dot), false);
            parent.mChildren.Remove(Find(lookupString, false));
        }

        /// <summary>
        /// The property's flags; the stand-in's files set none.
        /// </summary>
        public int GetFlags(string lookupString, int options)
        {
            Find(lookupString, false);
            // Flags are always 0 in this stub, unlike TestStand, which returns the flags set on
            // the property.
            return 0;
        }

        /// <summary>
        /// This returns the stored text even when the property holds a number or a container, which
        /// gives an empty string, whereas TestStand reports a type mismatch.
        /// </summary>
        public string GetValString(string lookupString, int options)
        {
            return Find(lookupString, false).mString;
        }

        public void SetValString(string lookupString, int options, string value)
        {
            // A missing property anywhere on the path is created whatever the options say, and an
            // existing property of another type becomes a string. TestStand creates a missing
            // property only when the options include PropOption_InsertIfMissing.
            PropertyObject obj = Find(lookupString, true);
            obj.mValueType = PropertyValueTypes.PropValType_String;
            obj.mString = value;
        }

        public void SetValNumber(string lookupString, int options, double value)
        {
            // As in SetValString, missing properties are created and the type is replaced
            // regardless of options, unlike TestStand, which needs PropOption_InsertIfMissing to
            // create one.
            PropertyObject obj = Find(lookupString, true);
            obj.mValueType = PropertyValueTypes.PropValType_Number;
            obj.mNumber = value;
        }

        public int GetNumElements()
        {
            return mChildren.Count;
        }

        public string GetValStringByOffset(int offset, int options)
        {
            return mChildren[offset].mString;
        }

        public void SetValStringByOffset(int offset, int options, string value)
        {
            mChildren[offset].mString = value;
        }

        /// <summary>
        /// Reads the object named objectName of a file of named objects into this object.
        /// </summary>
        public void ReadEx(string path, string objectName, int options, TypeConflictHandlerTypes handlerType)
        {
            PropertyObject file = PropertyObjectText.Read(path);
            PropertyObject source = file.Find(objectName, false);
            mValueType = source.mValueType;
            mTypeName = source.mTypeName;
            mChildren = source.mChildren;
        }

        /// <summary>
        /// Writes this object as the object named objectName of a file of named objects, keeping the others.
        /// </summary>
        public void Write(string path, string objectName, int options)
        {
            // The options argument is ignored here, so WriteWithUserDefinedTypes does not make
            // this stub write any type definitions, unlike TestStand.
            PropertyObject file = File.Exists(path) ? PropertyObjectText.Read(path) : new PropertyObject(PropertyValueTypes.PropValType_Object, "");
            file.mChildren.RemoveAll(c => string.Equals(c.mName, objectName, StringComparison.OrdinalIgnoreCase));
            mName = objectName;
            file.mChildren.Add(this);
            File.WriteAllText(path, PropertyObjectText.Write(file.mChildren));
        }
    }

    /// <summary>
    /// A property-object file; its data are its top-level objects.
    /// </summary>
    public class PropertyObjectFile : PropertyObject
    {
        private int mChangeCount;

        internal PropertyObjectFile(string path, PropertyObjectFileTypes fileType) : base(PropertyValueTypes.PropValType_Object, "")
        {
            Path = path;
            FileType = fileType;
        }

        public string Path { get; set; }

        public PropertyObjectFileTypes FileType { get; private set; }

        public PropertyObject Data
        {
            get
            {
                return this;
            }
        }

        public TypeUsageList TypeUsageList
        {
            get
            {
                return new TypeUsageList();
            }
        }

        public void IncChangeCount()
        {
            ++mChangeCount;
        }

        public bool SaveFileIfModified(bool promptFirst)
        {
            // promptFirst is ignored and no prompt is ever shown, unlike TestStand, which asks the
            // user before saving when promptFirst is true.
            if (mChangeCount == 0)
            {
                return false;
            }
            File.WriteAllText(Path, PropertyObjectText.Marker + FileType + "\r\n" + PropertyObjectText.Write(mChildren));
            mChangeCount = 0;
            return true;
        }
    }

    /// <summary>
    /// A TestStand expression and its tokens.
    /// </summary>
    public class Expression
    {
        private readonly List<Tuple<TokenCode, int, int>> mTokens = new List<Tuple<TokenCode, int, int>>();

        public string Text { get; set; }

        public int NumTokens
        {
            get
            {
                return mTokens.Count;
            }
        }

        /// <summary>
        /// Splits Text into tokens. A "..." literal is an UnescapedString spanning the text between its
        /// quotes; an @"..." literal is a FormattedString spanning '@' and both quotes.
        /// </summary>
        public void Tokenize(int options, int reserved)
        {
            mTokens.Clear();
            string text = Text;
            int i = 0;
            while (i < text.Length)
            {
                char c = text[i];
                if (char.IsWhiteSpace(c))
                {
                    ++i;
                }
                else if (c == '@' && i + 1 < text.Length && text[i + 1] == '"')
                {
                    int close = text.IndexOf('"', i + 2);
                    int end = close < 0 ? text.Length : close + 1;
                    mTokens.Add(Tuple.Create(TokenCode.FormattedString, i, end));
                    i = end;
                }
                else if (c == '"')
                {
                    int j = i + 1;
                    while (j < text.Length && text[j] != '"')
                    {
                        j += text[j] == '\\' ? 2 : 1;
                    }
                    j = Math.Min(j, text.Length);
                    mTokens.Add(Tuple.Create(TokenCode.UnescapedString, i + 1, j));
                    i = j + 1;
                }
                else if (char.IsLetterOrDigit(c) || c == '_')
                {
                    int j = i;
                    while (j < text.Length && (char.IsLetterOrDigit(text[j]) || text[j] == '_' || text[j] == '.'))
                    {
                        ++j;
                    }
                    mTokens.Add(Tuple.Create(char.IsDigit(c) ? TokenCode.Number : TokenCode.Identifier, i, j));
                    i = j;
                }
                else
                {
                    mTokens.Add(Tuple.Create(TokenCode.Operator, i, i + 1));
                    ++i;
                }
            }
        }

        public void GetToken(int index, out TokenCode tokenCode, out int startPos, out int endPos, out string tokenText)
        {
            tokenCode = mTokens[index].Item1;
            startPos = mTokens[index].Item2;
            endPos = mTokens[index].Item3;
            tokenText = Text.Substring(startPos, endPos - startPos);
        }
    }

    /// <summary>
    /// The engine: version 21.0.0, TestStand 2021.
    /// </summary>
    public class Engine
    {
        [DllImport("TEFwk.dll", CharSet = CharSet.Ansi)]
        private static extern void GetTestStandCommonAppDataDirectory(string directorySuffix, out IntPtr folder);

        private readonly GlobalsFile mGlobalsFile = new GlobalsFile();
        private readonly EngineUtility mUtility = new EngineUtility();
        private List<string> mStringLines;

        public int MajorVersion
        {
            get
            {
                // The version is fixed at 21.0.0 in this stub, whereas TestStand reports the
                // version of the engine that is installed.
                return 21;
            }
        }

        public int MinorVersion
        {
            get
            {
                return 0;
            }
        }

        public int RevisionVersion
        {
            get
            {
                return 0;
            }
        }

        public User CurrentUser { get; set; }

        /// <summary>
        /// Setting this has no effect in this stub, unlike TestStand, where it decides whether the
        /// engine saves its configuration at shutdown.
        /// </summary>
        public bool PersistConfigFile { get; set; }

        public GlobalsFile GlobalsFile
        {
            get
            {
                return mGlobalsFile;
            }
        }

        public EngineUtility Utility
        {
            get
            {
                return mUtility;
            }
        }

        public User GetUserProfile(string loginName)
        {
            // Only the login name Administrator is known here, and each call makes a new User,
            // unlike TestStand, which looks the name up in its users file.
            return string.Equals(loginName, "Administrator", StringComparison.OrdinalIgnoreCase) ? new User(loginName) : null;
        }

        public User NewUser(User user)
        {
            return new User(user.LoginName);
        }

        /// <summary>
        /// Returns the string of tag in the [category] section of the string files (*.ini) beside the
        /// executable, with its \n, \t, \" and \\ escapes turned into characters; defaultString when absent.
        /// </summary>
        public string GetResourceString(string category, string tag, string defaultString, out object found)
        {
            if (mStringLines == null)
            {
                mStringLines = new List<string>();
                // Strings come from every *.ini file beside the executable, read once on the first
                // call and then cached, unlike TestStand, which reads its string resource files
                // from its language folders.
                foreach (string stringFile in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "*.ini"))
                {
                    mStringLines.AddRange(File.ReadAllLines(stringFile));
                }
            }
            bool inCategory = false;
            foreach (string rawLine in mStringLines)
            {
                string line = rawLine.Trim();
                if (line.StartsWith("[", StringComparison.Ordinal))
                {
                    inCategory = line == "[" + category + "]";
                }
                else if (inCategory && line.Length > tag.Length + 4 && line.StartsWith(tag + " = \"", StringComparison.Ordinal) && line.EndsWith("\"", StringComparison.Ordinal))
                {
                    found = true;
                    return mUtility.Unescape(line.Substring(tag.Length + 4, line.Length - tag.Length - 5), 0);
                }
            }
            found = false;
            return defaultString;
        }

        /// <summary>
        /// Shows a folder dialog at initialPath; the chosen folder is the first of absolutePaths.
        /// </summary>
        public bool DisplayFileDialog(string title, string buttonLabel, string initialPath, out string[] selectedPaths, out string[] absolutePaths, int options, string defaultExtension, int win32Flags, string fileFilter, object adapterKeyNameVal, ref object fileFilterIndex, ref object customFileFilters)
        {
            // Only title and initialPath are used, and only a folder can be picked. buttonLabel,
            // options, defaultExtension, win32Flags, fileFilter and the filter arguments are
            // ignored, unlike TestStand's file dialog, which applies them.
            selectedPaths = new string[0];
            absolutePaths = new string[0];
            using (FolderBrowserDialog dialog = new FolderBrowserDialog())
            {
                dialog.Description = title;
                dialog.SelectedPath = initialPath;
                if (dialog.ShowDialog() != DialogResult.OK)
                {
                    return false;
                }
                selectedPaths = new[] { dialog.SelectedPath };
                absolutePaths = new[] { dialog.SelectedPath };
                return true;
            }
        }

        public FileInformation GetFileInformation(string path)
        {
            FileInformation info = new FileInformation { FileExists = File.Exists(path) };
            PropertyObjectFileTypes fileType = PropertyObjectFileTypes.PropertyObjectFileType_Generic;
            info.IsPropertyObjectFile = info.FileExists && PropertyObjectText.ReadMarker(path, out fileType);
            info.PropertyObjectFileType = fileType;
            return info;
        }

        public PropertyObjectFile ReadPropertyObjectFile(string path, out bool updateWritten, TypeConflictHandlerTypes handlerType, int options)
        {
            updateWritten = false;
            PropertyObjectFileTypes fileType;
            if (!File.Exists(path) || !PropertyObjectText.ReadMarker(path, out fileType))
            {
                throw new COMException("'" + path + "' is not a property-object file.");
            }
            PropertyObjectFile file = new PropertyObjectFile(path, fileType);
            file.mChildren = PropertyObjectText.Read(path).mChildren;
            return file;
        }

        public PropertyObject NewPropertyObject(PropertyValueTypes valueType, bool asArray, string typeName, int options)
        {
            // With asArray set, valueType is dropped, so the array records no element type, unlike
            // TestStand, which makes an array of valueType elements.
            PropertyObject obj = new PropertyObject(asArray ? PropertyValueTypes.PropValType_Array : valueType, "");
            obj.mTypeName = typeName;
            return obj;
        }

        public Expression NewExpression()
        {
            return new Expression();
        }

        public string GetTestStandPath(TestStandPaths path)
        {
            IntPtr folder;
            // The path argument is ignored and the common application data folder of TestStand
            // 2021 is always returned, whereas TestStand returns the folder that the given value
            // names.
            GetTestStandCommonAppDataDirectory("2021" + (Environment.Is64BitProcess ? " (64-bit)" : " (32-bit)"), out folder);
            string commonAppData = Marshal.PtrToStringBSTR(folder);
            Marshal.FreeBSTR(folder);
            return commonAppData;
        }

        public string SerializeObjects(PropertyObject[] objects, int options)
        {
            StringBuilder text = new StringBuilder();
            foreach (PropertyObject obj in objects)
            {
                text.Append(PropertyObjectText.Write(obj.mChildren));
            }
            return text.ToString();
        }
    }

    /// <summary>
    /// The stand-in's text form of property objects. A property-object file starts with the line
    /// "TestStand Property Object File: &lt;PropertyObjectFileTypes value&gt;"; a file of named objects
    /// (such as TestStandModelReportOptions.ini) has no such line. Then one property a line:
    ///   Container Name {       ... sub-properties ...  }
    ///   Array Name {           ... elements (String [0] = "...") ... }
    ///   String Name = "text"   (String:Expression, String:Path .. for a typed string; \\ \" \n \t \r escapes)
    ///   Number Name = 1.5
    /// A closing brace stands alone on its line; leading spaces are ignored.
    /// </summary>
    internal static class PropertyObjectText
    {
        internal const string Marker = "TestStand Property Object File: ";

        private static readonly EngineUtility sUtility = new EngineUtility();

        internal static bool ReadMarker(string path, out PropertyObjectFileTypes fileType)
        {
            fileType = PropertyObjectFileTypes.PropertyObjectFileType_Generic;
            char[] buffer = new char[100];
            int length;
            using (StreamReader reader = new StreamReader(path))
            {
                length = reader.Read(buffer, 0, buffer.Length);
            }
            string start = new string(buffer, 0, length);
            int lineEnd = start.IndexOfAny(new[] { '\r', '\n' });
            if (!start.StartsWith(Marker, StringComparison.Ordinal) || lineEnd < 0)
            {
                return false;
            }
            return Enum.TryParse(start.Substring(Marker.Length, lineEnd - Marker.Length).Trim(), out fileType);
        }

        /// <summary>
        /// Reads a file's top-level objects as the children of one container.
        /// </summary>
        internal static PropertyObject Read(string path)
        {
            Stack<PropertyObject> parents = new Stack<PropertyObject>();
            parents.Push(new PropertyObject(PropertyValueTypes.PropValType_Object, ""));
            string[] lines = File.ReadAllLines(path);
            for (int i = 0; i < lines.Length; ++i)
            {
                string line = lines[i].Trim();
                if (line.Length == 0 || (i == 0 && line.StartsWith(Marker, StringComparison.Ordinal)))
                {
                    continue;
                }
                if (line == "}")
                {
                    parents.Pop();
                    continue;
                }
                int space = line.IndexOf(' ');
                string[] kind = line.Substring(0, space < 0 ? line.Length : space).Split(':');
                string rest = space < 0 ? "" : line.Substring(space + 1);
                PropertyObject obj = new PropertyObject(PropertyValueTypes.PropValType_Object, "");
                obj.mTypeName = kind.Length > 1 ? kind[1] : "";
                parents.Peek().mChildren.Add(obj);
                if (rest.EndsWith("{", StringComparison.Ordinal))
                {
                    obj.mName = rest.Substring(0, rest.Length - 1).Trim();
                    obj.mValueType = kind[0] == "Array" ? PropertyValueTypes.PropValType_Array : PropertyValueTypes.PropValType_Object;
                    parents.Push(obj);
                    continue;
                }
                int equals = rest.IndexOf(" = ", StringComparison.Ordinal);
                if (equals < 0)
                {
                    throw new FormatException(path + ", line " + (i + 1) + ": '=' expected.");
                }
                obj.mName = rest.Substring(0, equals);
                string value = rest.Substring(equals + 3);
                if (kind[0] == "Number")
                {
                    obj.mValueType = PropertyValueTypes.PropValType_Number;
                    obj.mNumber = double.Parse(value, CultureInfo.InvariantCulture);
                }
                else
                {
                    obj.mValueType = PropertyValueTypes.PropValType_String;
                    obj.mString = sUtility.Unescape(value.Substring(1, value.Length - 2), 0);
                }
            }
            return parents.Peek();
        }

        internal static string Write(IEnumerable<PropertyObject> objects)
        {
            StringBuilder text = new StringBuilder();
            foreach (PropertyObject obj in objects)
            {
                Write(obj, 0, text);
            }
            return text.ToString();
        }

        private static void Write(PropertyObject obj, int depth, StringBuilder text)
        {
            string indent = new string(' ', depth * 4);
            string typeName = obj.mTypeName.Length > 0 ? ":" + obj.mTypeName : "";
            switch (obj.mValueType)
            {
                case PropertyValueTypes.PropValType_Object:
                case PropertyValueTypes.PropValType_Array:
                    string kind = obj.mValueType == PropertyValueTypes.PropValType_Array ? "Array" : "Container";
                    text.Append(indent + kind + typeName + " " + obj.mName + " {\r\n");
                    foreach (PropertyObject child in obj.mChildren)
                    {
                        Write(child, depth + 1, text);
                    }
                    text.Append(indent + "}\r\n");
                    break;
                case PropertyValueTypes.PropValType_Number:
                    text.Append(indent + "Number" + typeName + " " + obj.mName + " = " + obj.mNumber.ToString("R", CultureInfo.InvariantCulture) + "\r\n");
                    break;
                default:
                    text.Append(indent + "String" + typeName + " " + obj.mName + " = \"" + sUtility.Escape(obj.mString, 0) + "\"\r\n");
                    break;
            }
        }
    }
}

namespace NationalInstruments.TestStand.Interop.API.Support
{
    /// <summary>
    /// The station globals file of the engine.
    /// </summary>
    public class GlobalsFile
    {
        /// <summary>
        /// Rereads the station globals; the stand-in keeps none.
        /// </summary>
        public void ReadFile(NationalInstruments.TestStand.Interop.API.TypeConflictHandlerTypes handlerType)
        {
        }
    }

    /// <summary>
    /// The engine's string utilities.
    /// </summary>
    public class EngineUtility
    {
        private const string Escapes = "\\\\\"\"n\nt\tr\r";

        /// <summary>
        /// Turns \\, \", \n, \t and \r into the characters they stand for.
        /// </summary>
        public string Unescape(string text, int options)
        {
            StringBuilder result = new StringBuilder();
            for (int i = 0; i < text.Length; ++i)
            {
                int escape = i + 1 < text.Length && text[i] == '\\' ? Escapes.IndexOf(text[i + 1]) : -1;
                if (escape >= 0 && escape % 2 == 0)
                {
                    result.Append(Escapes[escape + 1]);
                    ++i;
                }
                else
                {
                    result.Append(text[i]);
                }
            }
            return result.ToString();
        }

        /// <summary>
        /// Turns backslashes, quotes, line breaks and tabs into escape sequences.
        /// </summary>
        public string Escape(string text, int options)
        {
            StringBuilder result = new StringBuilder();
            foreach (char c in text)
            {
                int escape = Escapes.IndexOf(c, 1);
                while (escape >= 0 && escape % 2 == 0)
                {
                    escape = Escapes.IndexOf(c, escape + 1);
                }
                result.Append(escape > 0 ? "\\" + Escapes[escape - 1] : c.ToString());
            }
            return result.ToString();
        }
    }
}
