/*
 * Converts lists of DTO objects, or lists of string-keyed dictionaries, between .NET values and
 * the client's JSON form. On output, Serialize reads a "DTOParse" call-context value: unless it is
 * "0", a list becomes a compact "new $T.DTOCollection(type, columns, rows).UnTypify()" expression
 * with one column-name array and one value array per row; otherwise it is written as a plain JSON
 * array. On input, Deserialize accepts that {type, cols, rows} object or a plain array of items,
 * creates a List of the target's generic element type, and fills each DTO property by property.
 * Columns with no matching property become DTO field values. When the first DTO carries a
 * selected-fields string, output instead goes item by item through PathTreeParser.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Reflection;
using System.Text;
using Ufida.T.EAP.Domains;

namespace AjaxPro
{
    public class DTOCollectionConverter : IJavaScriptConverter
    {
        /// <summary>
        /// Client-side constructor name written in front of every typified output.
        /// </summary>
        private static string clientType = "$T.DTOCollection";
        /// <summary>
        /// Element DTO type used by SerializeTypify to look up column properties; null when built
        /// with the parameterless constructor.
        /// </summary>
        private Type dtoType;
        internal string selectedPath;

        public DTOCollectionConverter()
            : this(null)
        {
            
        }
        public DTOCollectionConverter(Type dtoType)
            : base()
        {
            this.m_AllowInheritance = true;
            this.dtoType = dtoType;
            // Registers the converter's own type as a marker alongside IList; Deserialize treats a
            // target of the converter's own type specially and returns the raw cols/rows JSON
            // text.
            m_serializableTypes = new Type[] { typeof(DTOCollectionConverter),typeof(IList)} ;
            m_deserializableTypes = m_serializableTypes;
        }

        public override string Serialize(object o)
        {
            StringBuilder sb = new StringBuilder();
            this.Serialize(o, sb);
            return sb.ToString();
        }

        #region Serialize Private Methods


        /// <summary>
        /// Plain JSON array with no column compression; each element goes back through
        /// JavaScriptSerializer, so it is written by whatever converter the serializer selects for
        /// it.
        /// </summary>
        private void SerializeList(IList list, StringBuilder sb)
        {

            if (list.Count == 0)
            {
                sb.Append("[]");
                return;
            }

            sb.Append("[");
            bool firstItem = true;

            foreach (object value in list)
            {
                if (!firstItem)
                {
                    sb.Append(",");
                }
                firstItem = false;
                JavaScriptSerializer.Serialize(value, sb);
            }
            sb.Append("]");
        }

        /// <summary>
        /// Builds the typified form from dictionary rows with an empty type name. The first pass
        /// gathers the union of keys across all rows, which becomes the column list. The second
        /// pass writes each row's values under those columns, one slot per column.
        /// </summary>
        private void SerializeTypify(IList<Dictionary<string, object>> rows, StringBuilder sb)
        {
            sb.Append("new ");
            sb.Append(clientType);
            sb.Append("(''");
            sb.Append(",");

            sb.Append("[");

            bool hasField = false;
            // Acts as a set of column names seen so far, so a key shared by several rows becomes a
            // single column.
            Dictionary<string, bool> fields = new Dictionary<string, bool>();

            foreach (Dictionary<string, object> row in rows)
            {
                foreach (string key in row.Keys)
                {
                    if (!fields.ContainsKey(key))
                    {
                        if (hasField)
                        {
                            sb.Append(",");
                        }
                        fields.Add(key, true);
                        JavaScriptUtil.QuoteString(key, sb);
                        hasField = true;
                    }
                }
            }

            sb.Append("],[");
            hasField = false;
            bool hasRow = false;
            foreach (Dictionary<string, object> row in rows)
            {
                if (hasRow)
                {
                    sb.Append(",");
                }
               
                sb.Append("[");                
                // A value is written only when the row has the key, the value is non-null and, for
                // a known string or DateTime property, it is not empty or DateTime.MinValue;
                // otherwise the slot stays empty between commas. For example, columns [A,B] with
                // row {B:1} gives [,1].
                foreach (KeyValuePair<string,bool> pair in fields)
                {
                    if (hasField)
                    {
                        sb.Append(",");
                    }
                    hasField = true;
                    PropertyInfo propInfo = null;
                    try
                    {
                        // Without a DTO type, as from the parameterless constructor, propInfo stays
                        // null and every value is written.
                        propInfo = dtoType?.GetProperty(pair.Key, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
                    }
                    catch(Exception e)
                    {
                        // When the case-insensitive lookup finds several properties, the retry
                        // with DeclaredOnly considers only properties declared on the type itself,
                        // so a match that exists only on a base type yields null.
                        if(e is AmbiguousMatchException)
                        {
                            propInfo = dtoType.GetProperty(pair.Key, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase | BindingFlags.DeclaredOnly);
                        }
                        else
                        {
                            throw e;
                        }
                    }

                    if (row.ContainsKey(pair.Key) && row[pair.Key] != null)
                    {
                        // Empty strings and DateTime.MinValue are skipped only when the property
                        // is known to be string or DateTime; with no property found, every
                        // non-null value is written.
                        if ((propInfo == null) ||
                            ((((propInfo.PropertyType != typeof(string)) ||
                            !string.IsNullOrEmpty(row[pair.Key].ToString()))
                            && ((!propInfo.PropertyType.IsValueType) ||
                            (propInfo.PropertyType != typeof(DateTime)) ||
                            ((DateTime)row[pair.Key] != DateTime.MinValue)))))
                        {
                            JavaScriptSerializer.Serialize(row[pair.Key], sb);
                            hasField = true;
                        }
                    }
                }

                sb.Append("]");
                hasRow = true;

                hasField = false;
            }

            sb.Append("]).UnTypify()");
        }

        /// <summary>
        /// Handles generic lists whose first generic argument derives from DTO; other inputs throw
        /// NotSupportedException. An empty list writes null rather than an empty array, and a first
        /// element that is not a DTO writes []. Columns come from the first element's public
        /// properties, minus names in DTOConverter.NonSerializeProp and properties marked
        /// AjaxNonSerializable. Each later item is read against those column names, so items of
        /// other derived types still line up.
        /// </summary>
        private void SerializeListTypify(object o, StringBuilder sb)
        {
            IList list = o as IList;

            if (list == null)
            {
                throw new NotSupportedException();
            }


            if (list.Count == 0)
            {
                sb.Append("null");
                return;
            }

            Type[] genericArguments=o.GetType().GetGenericArguments();

            if (genericArguments.Length==0)
            {
                throw new NotSupportedException();
            }

            if( !typeof(DTO).IsAssignableFrom(genericArguments[0]))
            {
                throw new NotSupportedException();
            }

            // The assembly-qualified element type name becomes the first argument of the
            // client-side constructor.
            string elementTypeName = genericArguments[0].AssemblyQualifiedName;

            DTO first = list[0] as DTO;
            if (first == null)
            {
                sb.Append("[]");
                return;
            }

            // When the first DTO carries a __selected_fields__ value, the whole list is written by
            // that selection instead of as columns.
            object fields = first.GetFieldValue("__selected_fields__");
            if (fields!=null)
            {
                this.SerializeBySelectedField(list,fields.ToString(),sb);
                return;
            }

            Type type;
            
            type = first.GetType();
           
            PropertyInfo[] properties = type.GetProperties();

            bool isFirst = true;
            sb.Append("new ");

            sb.Append(clientType);

            sb.Append("(");
            sb.Append(JavaScriptUtil.QuoteString(elementTypeName));
            sb.Append(",");

            List<string> nameRecord = new List<string>();
            sb.Append("[");
            foreach(PropertyInfo pi in properties)
            {
                if(!DTOConverter.NonSerializeProp.ContainsKey(pi.Name) &&
                    !pi.IsDefined(typeof(AjaxNonSerializableAttribute),true))
                {
                    if (!isFirst)
                    {
                        sb.Append(",");
                    }

                    nameRecord.Add(pi.Name);

                    sb.Append(JavaScriptUtil.QuoteString(pi.Name));
                    isFirst = false;
                }
            }
            sb.Append("]");

            isFirst = true;

            sb.Append(",");
            sb.Append("[");

            // foreach casts each item to DTO, so an item after the first that is not a DTO throws
            // InvalidCastException.
            foreach (DTO dto in list)
            {
                if (!isFirst)
                {
                    sb.Append(",");
                }

                sb.Append("[");
                bool isNoColSerialize = true;
                Type st = dto.GetType();

                // The comma is written before any skip, so each row keeps one slot per column. A
                // missing property, a null value, an empty string or DateTime.MinValue leaves the
                // slot empty. Exceptions are caught and the loop moves on to the next column.
                foreach (string name in nameRecord)
                {
                    try
                    {
                        if (!isNoColSerialize)
                        {
                            sb.Append(",");
                        }
                        isNoColSerialize = false;

                        PropertyInfo pi = null;
                        try
                        {
                            pi = st.GetProperty(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
                        }
                        catch (Exception e)
                        {
                            if (e is AmbiguousMatchException)
                            {
                                pi = st.GetProperty(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase | BindingFlags.DeclaredOnly);
                            }
                            else
                            {
                                throw e;
                            }
                        }

                        if (pi == null)
                        {
                            continue;
                        }

                        object po = pi.GetValue(dto, null);
                        if (po == null)
                        {
                            continue;
                        }

                        if ((pi.PropertyType == typeof(string)) && string.IsNullOrEmpty(po.ToString()))
                        {
                            continue;
                        }
                        if ((pi.PropertyType.IsValueType) && (pi.PropertyType == typeof(DateTime)) &&
                            ((DateTime)po == DateTime.MinValue))
                        {
                            continue;
                        }

                        JavaScriptSerializer.Serialize(po, sb);
                    }
                    catch(Exception)
                    {
                    }
                }

                sb.Append("]");
                isFirst = false;
            }
            sb.Append("]");
            sb.Append(").UnTypify()");
        }
        #endregion

        /// <summary>
        /// Only the string "0" stored under "DTOParse" in the remoting CallContext turns typifying
        /// off; null or any other value keeps it on. Dictionary lists are checked first because
        /// they need SerializeTypify rather than the DTO path.
        /// </summary>
        public override void Serialize(object o, StringBuilder sb)
        {
            object dtoParse = System.Runtime.Remoting.Messaging.CallContext.GetData("DTOParse");
            bool typify = true;
            if ((dtoParse != null) && (dtoParse.ToString() == "0"))
            {
                typify = false;
            }
            if (o == null)
            {
                sb.Append("null");
            }
            else if (o is IList<Dictionary<string, object>>)
            {
                if (typify)
                {
                    this.SerializeTypify(o as IList<Dictionary<string, object>>, sb);
                }
                else
                {
                    this.SerializeList(o as IList, sb);
                }
            }
            else if (typify)
            {
                this.SerializeListTypify(o, sb);
            }
            else
            {
                this.SerializeList(o as IList, sb);
            }
        }


        /// <summary>
        /// Writes a plain array in which PathTreeParser renders each DTO by following the selection
        /// string s; before parsing, s is copied onto every DTO's __selected_fields__ field.
        /// </summary>
        private void SerializeBySelectedField(IList list,string s,StringBuilder sb)
        {
            sb.Append("[");

            bool hasItem = false;

            foreach(DTO dto in list)
            {
                if(hasItem)
                {
                    sb.Append(",");
                }

                dto.SetFieldValue("__selected_fields__", s);

                AjaxPro.JSON.Converters.PathTreeParser parser = new AjaxPro.JSON.Converters.PathTreeParser();
                parser.Dto = dto;
                parser.Path = s;
                parser.Sb = sb;
                parser.Run();
                hasItem = true;
            }

            sb.Append("]");
        }

        /// <summary>
        /// Splits by brace depth. Commas outside braces are dropped, and a group is stored each
        /// time the depth falls back to zero. Characters after the last closing brace are not
        /// stored, and an unmatched closing brace throws from Stack.Pop.
        /// </summary>
        private string[] GetFields(string p)
        {
            char[] chars = p.ToCharArray();

            List<string> groups = new List<string>();
            List<string> group = new List<string>();
            Stack braces = new Stack();

            bool collect = true;

            foreach (char c in chars)
            {

                if (c == ',' && braces.Count == 0)
                {

                    continue;
                }

                if (c == '{')
                {
                    braces.Push("{");
                }
                if (c == '}')
                {
                    braces.Pop();
                    if (braces.Count == 0)
                    {
                        groups.Add(string.Join(string.Empty, group.ToArray()));
                        group.Clear();
                    }
                }

                if (collect)
                {
                    group.Add(c.ToString());
                }

            }
            return groups.ToArray();
        }

        private void SerializeSingleCol(object o, string path,StringBuilder sb)
        {
            
        }


        public object DeserializeArray(JavaScriptArray o, Type t)
        {
            return DeserializeArray(o,t,null);
        }

        /// <summary>
        /// Deserializes each array element as the first generic argument of t, so t must be
        /// generic, and adds it to a new List of that type; when dtoName is given, every DTO result
        /// gets it as WeakTypeDtoName.
        /// </summary>
        public object DeserializeArray(JavaScriptArray o, Type t,string dtoName)
        {
            Type vt = t.GetGenericArguments()[0];
            IList list = Activator.CreateInstance(typeof(List<>).MakeGenericType(new Type[] { vt })) as IList;
            for (int i = 0; i < o.Count; ++i)
            {
                object item=JavaScriptDeserializer.Deserialize(o[i], vt);

                if (!string.IsNullOrEmpty(dtoName))
                {
                    DTO td = item as DTO;
                    if(td!=null)
                    {
                        td.WeakTypeDtoName = dtoName;
                    }
                }

                list.Add(item);
            }

            return list;
        }

        public override object Deserialize(IJavaScriptObject o, Type t)
        {
            return Deserialize(o,t,null);
        }

        public object Deserialize(IJavaScriptObject o, Type t,string dtoName)
        {
            // null, the string "undefined", an array whose text is "[]" and the string "[object
            // Object]" all count as no value and return null.
            if (o == null)
            {
                return null;
            }

            if (o is JavaScriptString && o.ToString() == "undefined")
            {
                return null;
            }
            if (o is JavaScriptArray && o.Value == "[]") 
            {
                return null;
            }

            if (o is JavaScriptString && o.ToString() == "[object Object]")
            {
                return null;
            }

            JavaScriptObject org = o as JavaScriptObject;

            // A target of the converter's own type gets the raw cols and rows rewrapped as JSON
            // text with an empty type instead of a list; this requires o to be an object carrying
            // cols and rows.
            if (t == typeof(DTOCollectionConverter))
            {
                 return "{\"type\":\"\",\"cols\":" + org["cols"].Value + ",\"rows\":" + org["rows"].Value + "}";
            }

            // For an array, only the first element is tested for the typified shape, and if it has
            // that shape only that element is used. A first element that is not an object makes
            // the result null.
            if (org == null && o is JavaScriptArray)
            {
                org = (o as JavaScriptArray)[0] as JavaScriptObject;
            }

            if (org == null)
            {
                return null;
            }

            // Non-array input that lacks any of type, cols or rows is not supported and throws.
            if (!(org.Contains("type") && org.Contains("cols") && org.Contains("rows")))
            {
                if (o is JavaScriptArray)
                {
                    return DeserializeArray(o as JavaScriptArray, t, dtoName);
                }
                throw new NotSupportedException();
            }

            Type vt = t.GetGenericArguments()[0];
            IList list = Activator.CreateInstance(typeof(List<>).MakeGenericType(new Type[] { vt })) as IList;
            JavaScriptArray cols = org["cols"] as JavaScriptArray;
            JavaScriptArray rows = org["rows"] as JavaScriptArray;

            // Each row becomes one new instance of the element type, with cell j matched to column
            // name j; the element type needs a parameterless constructor and must derive from DTO
            // for values to be set.
            for (int i=0;i<rows.Count;++i)
            {
                DTO dto = Activator.CreateInstance(vt) as DTO;
                JavaScriptArray row = rows[i] as JavaScriptArray;
                for (int j = 0; j < cols.Count; ++j)
                {
                    string fieldName = cols[j].ToString();
                    // A __DtoName column, matched ignoring case, is not a property: a non-blank
                    // value sets the DTO's WeakTypeDtoName.
                    if (cols[j].ToString().Equals("__DtoName", StringComparison.CurrentCultureIgnoreCase))
                    {
                        if (row[j] != null && !string.IsNullOrWhiteSpace(row[j].ToString()))
                        {
                            dto.WeakTypeDtoName = row[j].ToString();
                        }
                    }
                    else
                    {
                        PropertyInfo property = null;
                        try
                        {
                            property = vt.GetProperty(cols[j].ToString(), BindingFlags.Instance | BindingFlags.Public | BindingFlags.IgnoreCase);
                        }
                        catch (Exception e)
                        {
                            if (e is AmbiguousMatchException)
                            {
                                property = vt.GetProperty(cols[j].ToString(), BindingFlags.Instance | BindingFlags.Public | BindingFlags.IgnoreCase | BindingFlags.DeclaredOnly);
                            }
                            else
                            {
                                throw e;
                            }
                        }

                        // A column with no matching property becomes a DTO field value, and a cell
                        // holding "undefined" is skipped. Without dtoName the cell is deserialized
                        // as object. With dtoName, DTOConverter.getDtoFieldType supplies the
                        // field's type, and a field typed DTO is read by DTOConverter using the
                        // class name from the second entry of that lookup.
                        if (property == null)
                        {
                            if (row[j] != null && row[j].ToString() == "undefined")
                            {
                                continue;
                            }
                            if (string.IsNullOrEmpty(dtoName))
                            {
                                dto.SetFieldValue(cols[j].ToString(), JavaScriptDeserializer.Deserialize(row[j], typeof(object)));
                            }
                            else
                            {
                                System.Collections.Generic.List<object> fieldTypeInfo = DTOConverter.getDtoFieldType(dtoName, fieldName);
                                Type fieldType = fieldTypeInfo[0] as Type;
                                string dtoClassName = string.Empty;
                                if (fieldTypeInfo.Count > 1 && !string.IsNullOrEmpty(fieldTypeInfo[1].ToString()))
                                {
                                    dtoClassName = fieldTypeInfo[1].ToString();
                                }
                                if (fieldType.Name.Equals("DTO"))
                                {
                                    dto.SetFieldValue(fieldName, new DTOConverter().Deserialize(row[j], fieldType, dtoClassName));
                                }
                                else
                                {
                                    dto.SetFieldValue(fieldName, JavaScriptDeserializer.Deserialize(row[j], fieldType));
                                }
                            }

                        }
                        else if (property.PropertyType.IsInterface && property.PropertyType.IsGenericType &&
                            (typeof(IEnumerable)).IsAssignableFrom(property.PropertyType) &&
                            typeof(DTO).IsAssignableFrom(property.PropertyType.GetGenericArguments()[0]))
                        {
                            // An interface-typed generic collection of DTOs, such as IList of a
                            // DTO type, recurses into a new converter for its nested cols/rows;
                            // the result is set only when the property is writable.
                            object collection = new DTOCollectionConverter().Deserialize(row[j], property.PropertyType);
                            if (property.CanWrite)
                            {
                                property.SetValue(dto, collection, null);
                            }
                        }
                        else
                        {
                            if ((row[j] is JavaScriptString) && row[j].ToString() == "undefined")
                            {
                                continue;
                            }

                            //dto.dynamicPropertyValues   使用JavascriptArray类型在添加元素的时候会因为ArrayCollection类型对象
                            //DynamicPropertyValues不存在add方法而出错。这里转换一次，在反序列化完成后设置值
                            if (property.Name == "DynamicPropertyValues")
                            {
                                // The values the DTO already holds are serialized, reparsed and
                                // appended to the incoming array, which is this same cell. The
                                // deserialize below then yields the incoming values followed by
                                // the existing ones.
                                JavaScriptArray jsa = row[j] as JavaScriptArray;
                                if (jsa.Count > 0)
                                {
                                    ArrayList arrayTemp = new ArrayList();
                                    for (int m = 0; m < jsa.Count; m++)
                                    {
                                        if (jsa[m] != null && jsa[m].ToString() == "undefined")
                                        {
                                            arrayTemp.Add("undefined");
                                        }
                                        else
                                        {
                                            arrayTemp.Add(JavaScriptDeserializer.Deserialize(jsa[m], typeof(object)));
                                        }
                                    }

                                    if (property.CanWrite)
                                    {
                                        foreach (object obj in dto.DynamicPropertyValues)
                                        {
                                            jsa.Add(new JSONParser().GetJSONObject(JavaScriptSerializer.Serialize(obj)));
                                        }
                                        property.SetValue(dto, jsa, null);
                                    }
                                }
                            }

                                object res = JavaScriptDeserializer.Deserialize(row[j], property.PropertyType);

                                // For these three names a null result leaves the DTO's current
                                // value untouched.
                                if ((property.Name == "ChangedProperty" || property.Name == "DynamicPropertyKeys" || property.Name == "DynamicPropertyValues") && res == null)
                                {
                                    continue;
                                }

                                try
                                {
                                    if (property.CanWrite)
                                    {
                                        // Keys already on the DTO are appended after the incoming
                                        // keys, the same incoming-then-existing order used for
                                        // DynamicPropertyValues above, so keys and values pair up
                                        // by index.
                                        if (property.Name == "DynamicPropertyKeys")
                                        {
                                            foreach (object obj in dto.DynamicPropertyKeys)
                                            {
                                                (res as ArrayList).Add(obj);
                                            }
                                        }
                                        property.SetValue(dto, res, null);
                                    }
                                }
                                catch(Exception e)
                                {
                                    // For dtoclassname, aliname or isweaktype an ArgumentException
                                    // while setting is ignored and the column skipped; any other
                                    // failure propagates.
                                    if (e is ArgumentException &&
                                        (property.Name.ToLower() == "dtoclassname" ||
                                        property.Name.ToLower() == "aliname" ||
                                        property.Name.ToLower() == "isweaktype"))
                                    {
                                        continue;
                                    }
                                    throw;
                                }
                        }
                    }
                }
                // After all columns, each "undefined" placeholder is removed from the dynamic
                // values together with the key at the same index, and x-- revisits the slot the
                // removal shifted down. For example, values [1,"undefined",3] with keys [a,b,c]
                // become [1,3] and [a,c].
                if (dto.DynamicPropertyValues != null)
                {
                    for (int x = 0; x < dto.DynamicPropertyValues.Count; x++ )
                    {
                        object obj = dto.DynamicPropertyValues[x];
                        if (obj != null && obj.ToString() == "undefined")
                        {
                            dto.DynamicPropertyValues.RemoveAt(x);
                            dto.DynamicPropertyKeys.RemoveAt(x);
                            x--;
                        }
                    }
                }
                // A given dtoName overrides any WeakTypeDtoName taken from a __DtoName column.
                if (!string.IsNullOrEmpty(dtoName))
                {
                    dto.WeakTypeDtoName = dtoName;
                }
                list.Add(dto);
            }
            return list;
        }
    }
}
