/*
 * Holds the settings for one PGP operation and can round-trip them through XML with XmlSerializer,
 * either to a file or to a string or XmlDocument. Because every field is private, the serialized
 * form comes from the public read/write properties, and loading rebuilds an instance through the
 * parameterless constructor. ToString builds a reflection-based dump: PropertiesToString lists
 * each property with its accessor modifiers and value, and FieldsToString lists each field. For a
 * field whose type has its own public FieldsToString, FieldsToString calls that method through
 * UseFieldsToString and GetFieldValues to give a nested dump.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Text;
using System.Xml;

namespace pfPgpEncryptorObjects
{
    public class pfPgpEncryptorRequest
    {
        #region Fields
        private pfPgpEncryptorOperationType _operationType = new pfPgpEncryptorOperationType();
        private pfPgpEncryptorObjectType _objectType = new pfPgpEncryptorObjectType();
        private pfPgpEncryptorKeyType _keyType = new pfPgpEncryptorKeyType();
        private string _keyStoreUserId = string.Empty;
        private string _keyStorePassword = string.Empty;
        private string _keyPath = string.Empty;
        private string _privateKeyPassword = string.Empty;

        private string _sourceObject = string.Empty;
        private string _destinationObject = string.Empty;

        private string _cypher = string.Empty;
        private string _hash = string.Empty;
        private string _compression = string.Empty;

        private bool _asciiArmor = false;
        private bool _withIntegrityCheck = false;

        private StringBuilder _msg = new StringBuilder();

        #endregion

        #region Constructors

        public pfPgpEncryptorRequest() { }

        #endregion

        #region Properties

        public pfPgpEncryptorOperationType OperationType
        {
            get { return _operationType; }
            set { _operationType = value; }
        }

        public pfPgpEncryptorObjectType ObjectType
        {
            get { return _objectType; }
            set { _objectType = value; }
        }

        public pfPgpEncryptorKeyType KeyType
        {
            get { return _keyType; }
            set { _keyType = value; }
        }

        public string KeyStoreUserId
        {
            get { return _keyStoreUserId; }
            set { _keyStoreUserId = value; }
        }

        public string KeyStorePassword
        {
            get { return _keyStorePassword; }
            set { _keyStorePassword = value; }
        }

        public string KeyPath
        {
            get { return _keyPath; }
            set { _keyPath = value; }
        }

        public string PrivateKeyPassword
        {
            get { return _privateKeyPassword; }
            set { _privateKeyPassword = value; }
        }

        public string SourceObject
        {
            get { return _sourceObject; }
            set { _sourceObject = value; }
        }

        public string DestinationObject
        {
            get { return _destinationObject; }
            set { _destinationObject = value; }
        }

        public string Cypher
        {
            get { return _cypher; }
            set { _cypher = value; }
        }

        public string Hash
        {
            get { return _hash; }
            set { _hash = value; }
        }

        public string Compression
        {
            get { return _compression; }
            set { _compression = value; }
        }

        public bool AsciiArmor
        {
            get { return _asciiArmor; }
            set { _asciiArmor = value; }
        }

        public bool WithIntegrityCheck
        {
            get { return _withIntegrityCheck; }
            set { _withIntegrityCheck = value; }
        }
        #endregion

        #region Methods

        public void SaveToXmlFile(string filePath)
        {
            System.Xml.Serialization.XmlSerializer writer =
            new System.Xml.Serialization.XmlSerializer(typeof(pfPgpEncryptorRequest));
            // StreamWriter creates the file, or overwrites an existing one, at filePath.
            TextWriter tw = new StreamWriter(filePath);
            writer.Serialize(tw, this);
            tw.Close();
        }


        /// <summary>
        /// A property missing from the XML keeps the default it got from the constructor, because
        /// the serializer creates the instance first and then sets only the elements it finds.
        /// </summary>
        public static pfPgpEncryptorRequest LoadFromXmlFile(string filePath)
        {
            System.Xml.Serialization.XmlSerializer xmlLoader =
                new System.Xml.Serialization.XmlSerializer(typeof(pfPgpEncryptorRequest));
            TextReader tReader = new StreamReader(filePath);
            pfPgpEncryptorRequest fileData = (pfPgpEncryptorRequest)xmlLoader.Deserialize(tReader);
            tReader.Close();
            return fileData;
        }

        public override string ToString()
        {
            StringBuilder s = new StringBuilder();
            s.Append(PropertiesToString());
            s.Append("\r\n");
            s.Append(FieldsToString());
            s.Append("\r\n");
            return s.ToString();
        }

        public string PropertiesToString()
        {
            StringBuilder s = new StringBuilder();
            Type obj = this.GetType();
            // The binding flags include non-public and static members as well as public instance
            // ones, so any such properties are listed too, along with the public ones here.
            System.Reflection.PropertyInfo[] theProps =
                obj.GetProperties(System.Reflection.BindingFlags.NonPublic |
                System.Reflection.BindingFlags.Instance |
                System.Reflection.BindingFlags.Static |
                System.Reflection.BindingFlags.Public |
                System.Reflection.BindingFlags.FlattenHierarchy);
            s.Append("Class type:" + obj.FullName);
            s.Append("\r\nClass properties for" + obj.FullName + "\r\n");
            for (int x = 0; x <= theProps.Length - 1; x++)
            {
                System.Reflection.PropertyInfo p = theProps[x];
                object pValue = p.GetValue(this, null);
                // Each accessor is labelled public or private. Anything else, protected included,
                // is labelled internal.
                if (p.GetGetMethod(true) != null)
                {
                    s.Append(" <");
                    if (p.GetGetMethod(true).IsPublic) s.Append(" public ");
                    if (p.GetGetMethod(true).IsPrivate) s.Append(" private ");
                    if(!p.GetGetMethod(true).IsPublic && !p.GetGetMethod(true).IsPrivate) s.Append(" internal ");
                    if (p.GetGetMethod(true).IsStatic) s.Append(" static ");
                    s.Append(" get ");
                    s.Append("> ");
                }
                if (p.GetSetMethod(true) != null)
                {
                    s.Append(" <");
                    if (p.GetSetMethod(true).IsPublic) s.Append(" public ");
                    if (p.GetSetMethod(true).IsPrivate) s.Append(" private ");
                    if (!p.GetSetMethod(true).IsPublic && !p.GetSetMethod(true).IsPrivate) s.Append(" internal ");
                    if (p.GetSetMethod(true).IsStatic) s.Append(" static ");
                    s.Append(" set ");
                    s.Append("> ");
                }
                s.Append(" " + p.PropertyType.FullName + " " + p.Name + ": ");
                if (pValue != null)
                {
                    s.Append(pValue.ToString());
                }
                else
                {
                    s.Append("<null value>");
                }
                s.Append("  ");
                // For array-typed properties each element is listed after the value with its index
                // in "#,##0" form, so index 1234 prints as "1,234". No current property is an
                // array.
                if (p.PropertyType.IsArray)
                {
                    System.Collections.IList theCollection = (System.Collections.IList)p.GetValue(this, null);
                    for (int i = 0; i < theCollection.Count; i++)
                    {
                        s.Append("Index ");
                        s.Append(i.ToString("#,##0"));
                        s.Append(": " + theCollection[i].ToString() + "  ");
                    }
                }
                s.Append("\r\n");
            }
            return s.ToString();
        }

    

        public string FieldsToString()
        {
            StringBuilder s = new StringBuilder();
            Type obj = this.GetType();
            System.Reflection.FieldInfo[] theFields =
                obj.GetFields(System.Reflection.BindingFlags.NonPublic |
                System.Reflection.BindingFlags.Instance |
                System.Reflection.BindingFlags.Static |
                System.Reflection.BindingFlags.Public |
                System.Reflection.BindingFlags.FlattenHierarchy |
                System.Reflection.BindingFlags.GetProperty |
                System.Reflection.BindingFlags.SetProperty);
            bool fStatus;
            s.Append("\r\nClass fields for " + obj.FullName + "\r\n");
            for (int x = 0; x <= theFields.Length - 1; x++)
            {
                System.Reflection.FieldInfo f = theFields[x];
                object fValue = f.GetValue(this);
                if (f.IsPublic) s.Append(" public ");
                if (f.IsPrivate) s.Append(" private ");
                if (!f.IsPublic && !f.IsPrivate) s.Append(" internal ");
                if (f.IsStatic) s.Append(" static ");
                s.Append(" " + f.FieldType.FullName + " " + f.Name + ": ");
                // This decides whether the field gets a nested dump through its type's
                // FieldsToString or a plain ToString. Enum fields and the StringBuilder field take
                // the ToString route, which for the StringBuilder prints its current text.
                fStatus = UseFieldsToString(f.FieldType);
                if (fValue != null)
                {
                    if (fStatus)
                    {
                        s.Append(GetFieldValues(fValue));
                    }
                    else
                    {
                        s.Append(fValue.ToString());
                    }
                }
                else
                {
                    s.Append("<null value>");
                }
                s.Append("  ");

                if (f.FieldType.IsArray)
                {
                    System.Collections.IList theCollection = (System.Collections.IList)f.GetValue(this);
                    for (int i = 0; i < theCollection.Count; i++)
                    {
                        s.Append("Index ");
                        s.Append(i.ToString("#,##0"));
                        s.Append(": " + theCollection[i].ToString() + "  ");
                    }
                }
                s.Append("\r\n");
            }
            return s.ToString();
        }


        private bool UseFieldsToString(Type pType)
        {
            bool retVal = false;
            // Fields of this same class are excluded by comparing full type names, which stops
            // FieldsToString from calling itself again through a field of its own type.
            if (pType.FullName != this.GetType().FullName)
            {
                // GetMethods with no arguments returns only public methods, so a type qualifies
                // only if it exposes FieldsToString publicly. The loop stops at the first match.
                System.Reflection.MethodInfo[] RefMethods = pType.GetMethods();
                foreach (System.Reflection.MethodInfo theMethod in RefMethods)
                {
                    if (theMethod.Name == "FieldsToString")
                    {
                        retVal = true;
                        break;
                    }
                }
            }
            return retVal;
        }
        private string GetFieldValues(object typeInstance)
        {
            // The lookup uses the runtime type of the value, not the declared field type, so a
            // derived type's public FieldsToString is the one invoked.
            Type t = typeInstance.GetType();
            System.Reflection.MethodInfo m = t.GetMethod("FieldsToString");
            object o = m.Invoke(typeInstance, null);
            return (string)o;
        }

        public string ToXmlString()
        {
            System.Xml.Serialization.XmlSerializer writer =
               new System.Xml.Serialization.XmlSerializer(typeof(pfPgpEncryptorRequest));

            // StringWriter reports UTF-16 encoding, so the XML declaration in the returned string
            // names utf-16 rather than utf-8.
            StringWriter sw = new StringWriter();
            writer.Serialize(sw, this);
            return sw.ToString();
        }

        public XmlDocument ToXmlDocument()
        {
            XmlDocument xmlDoc = new XmlDocument();
            // The XML is produced by ToXmlString and parsed back, so the document holds the same
            // elements as the serialized string.
            xmlDoc.LoadXml(this.ToXmlString());
            return  xmlDoc;
        }
        #endregion

        #region Events
        #endregion

        #region Delegates
        #endregion

    }
}
