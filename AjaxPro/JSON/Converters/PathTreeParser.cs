/*
 * Writes a JSON object for a DTO that holds only the fields named in a path expression such as
 * "Code,Customer.Name,Details.{Code,Qty}", appending to a shared StringBuilder. Run strips the
 * outer braces and calls RearrangePath, which merges entries with the same prefix. It then scans
 * the path one character at a time: names gather in buf, '.' descends into a field value pushed on
 * dtoStack, and ',' or '}' writes the pending field. A list field recurses through one child
 * parser per item, all writing into the same builder. Root fields that are not properties of the
 * DTO are collected in dynamic and written last as two parallel arrays; idx, buf and the stacks
 * are shared state that the helper methods advance or clear in place.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using Ufida.T.EAP.Domains;

namespace AjaxPro.JSON.Converters
{
	public class PathTreeParser
	{
        #region 字段 属性

        /// <summary>
        /// Callers set Path, Sb and Dto before Run; Sb must already exist, since Run only appends
        /// to it.
        /// </summary>
        public string Path { get => path; set => path = value; }
        public StringBuilder Sb { get => sb; set => sb = value; }
        public DTO Dto { get => dto; set => dto = value; }

        private string path;
		private StringBuilder sb;
		private DTO dto;
		/// <summary>
		/// paths and idx form the cursor over the rearranged path; GetDetailPath and ProcessNull
		/// move idx forward themselves, and the main loop relies on where they leave it.
		/// </summary>
		private char[] paths;
		private int idx = 0;
		/// <summary>
		/// Characters of the name read since the last separator.
		/// </summary>
		private List<char> buf = new List<char>();
        /// <summary>
        /// Objects being written, with the root at the bottom; the top is the object the current
        /// name is read from.
        /// </summary>
        private Stack dtoStack = new Stack();
        /// <summary>
        /// Root-level names that are not properties of the DTO, with their values, held until
        /// ClearBuf writes them.
        /// </summary>
        private Dictionary<string, object> dynamic = new Dictionary<string, object>();
        /// <summary>
        /// autoCloseDTO counts objects opened by an unbraced '.' since the last '{'; autoCloseSaved
        /// keeps the outer count while a braced object is open.
        /// </summary>
        private int autoCloseDTO = 0;//自动关闭DTO
        private Stack<int> autoCloseSaved = new Stack<int>();

        #endregion 字段 属性

        #region 重写path，分析格式，sql

        /// <summary>
        /// Rewrites this.path so each prefix before the first '.' appears once, keyed in pathDic;
        /// for example "A.X,B,A.Y" becomes "A.{X,Y},B". Its locals paths and idx shadow the fields,
        /// so this.path is the only parser state it touches.
        /// </summary>
        private void RearrangePath()
        {
            char[] paths = this.path.ToCharArray();
            int idx = 0;
            int len = paths.Length;
            List<char> sw = new List<char>();
            Stack stack = new Stack();

            Dictionary<string, string> pathDic = new Dictionary<string, string>();
            while (idx < len)
            {
                char next = paths[idx];
                // Whitespace is dropped everywhere, so it never becomes part of a name.
                if (next == ' ' || next == '\n' || next == '\r')
                {
                    idx++;
                    continue;
                }
                else if (next == '.')
                {
                    var tempPath = new string(sw.ToArray());//获取前缀path

                    // For a repeated prefix, sw is cleared so that only the part after the '.' is
                    // collected and merged below.
                    if (pathDic.ContainsKey(tempPath))//重复前缀path合并path
                    {
                        sw.Clear();
                    }

                    // A braced tail is copied with its braces, counting depth so that inner ','
                    // and '}' stay inside; collection stops after the matching '}'.
                    if (paths[idx + 1] == '{')
                    {
                        sw.Add(paths[idx]);//添加'.'
                        idx++;
                        sw.Add(paths[idx]);//添加'{'
                        idx++;
                        stack.Push(1);
                        while (idx < len)
                        {
                            if (paths[idx] == '}')
                            {
                                stack.Pop();
                                if (stack.Count == 0)
                                {
                                    sw.Add(paths[idx]);//添加'}'
                                    idx++;
                                    break;
                                }
                            }
                            else if (paths[idx] == '{')
                            {
                                stack.Push(1);
                            }
                            sw.Add(paths[idx]);
                            idx++;
                        }
                    }
                    else
                    {
                        // If sw was cleared for a repeated prefix, the '.' is skipped so
                        // explicitPath holds only the tail; otherwise the '.' is kept and the
                        // stored value is the whole entry, such as "A.X".
                        if (sw.Count == 0)
                            idx++;
                        stack.Clear();
                        // Copies up to the next ',' outside braces, so "A.B.{C,D}" is kept whole.
                        while (idx < len)
                        {
                            if (paths[idx] == ',')
                            {
                                if (stack.Count == 0)
                                    break;
                                else
                                {
                                    sw.Add(paths[idx]);//添加','
                                    idx++;
                                    continue;
                                }
                            }

                            if (paths[idx] == '{')
                            {
                                stack.Push(1);
                            }
                            else if (paths[idx] == '}')
                            {
                                stack.Pop();
                            }
                            sw.Add(paths[idx]);
                            idx++;
                        }
                    }
                    if (pathDic.ContainsKey(tempPath))
                    {
                        string explicitPath = new string(sw.ToArray());//显示路径
                        if (explicitPath.StartsWith(".{"))
                        {
                            // A repeated prefix given with braces merges what is inside them.
                            explicitPath = explicitPath.Substring(2, explicitPath.Length - 3);
                        }
                        string orientedPath = pathDic[tempPath];//原路径
                        if (orientedPath.Equals(tempPath, StringComparison.OrdinalIgnoreCase))
                        {
                            // The prefix was first given bare: "A,A.X" gives "A.{X}", replacing
                            // the bare entry.
                            pathDic[tempPath] = $"{tempPath}.{{{explicitPath}}}";
                        }
                        else if (orientedPath.EndsWith("}"))
                        {
                            // "A.{X}" followed by "A.Y" gives "A.{X,Y}".
                            pathDic[tempPath] = $"{orientedPath.TrimEnd('}')},{explicitPath}}}";
                        }
                        else
                        {
                            string tempPath2 = orientedPath;
                            if (orientedPath.StartsWith($"{tempPath}.", StringComparison.OrdinalIgnoreCase))
                            {
                                // "A.X" followed by "A.Y" gives tempPath2 "X", and the entry
                                // becomes "A.{X,Y}".
                                tempPath2 = orientedPath.Substring(tempPath.Length + 1);
                            }
                            pathDic[tempPath] = $"{tempPath}.{{{tempPath2},{explicitPath}}}";
                        }
                    }
                    else if (!pathDic.ContainsKey(tempPath))
                    {
                        pathDic.Add(tempPath, new string(sw.ToArray()));//新添path
                    }

                    sw.Clear();
                    // Steps over the ',' that ended collection.
                    idx++;
                }
                else if (next == ',')
                {
                    string tempPath = new string(sw.ToArray());
                    sw.Clear();
                    // A name already present keeps its entry, so "A,A" writes A once and "A.X,A"
                    // keeps "A.X".
                    if (!pathDic.ContainsKey(tempPath))//原path满足条件
                    {
                        pathDic.Add(tempPath, tempPath);
                    }
                    idx++;
                }
                else
                {
                    idx++;
                    sw.Add(next);
                }
            }
            if (sw.Count > 0)
            {
                string tempPath = new string(sw.ToArray());
                sw.Clear();
                if (!pathDic.ContainsKey(tempPath))//原path满足条件
                {
                    pathDic.Add(tempPath, tempPath);
                }
            }

            List<string> combinPath = new List<string>();
            foreach (var pair in pathDic)
            {
                combinPath.Add(pair.Value);
            }

            // Entries are joined in the dictionary's enumeration order.
            this.path = string.Join(",", combinPath.ToArray());
        }

        /// <summary>
        /// Appends one JSON object for dto and closes it. A new instance is needed for each call,
        /// because idx, buf and the stacks are never reset, and the list branch creates one for
        /// each item.
        /// </summary>
        public void Run()
		{
			sb.Append("{");
			this.path = this.path.Trim();
			// A list item's detail path arrives as "{Code,Name}"; stripping its braces leaves a
			// plain field list.
			if (this.path.StartsWith("{"))
			{
				this.path = this.path.TrimStart('{').TrimEnd('}');
            }
            RearrangePath();
            paths = this.path.ToCharArray();
            int len = paths.Length;

            // The root stays at the bottom of the stack until ClearBuf closes it.
            dtoStack.Push(this.dto);
            while (idx < len)
			{
				char next = paths[idx];
				if (next == ' ' || next == '\n' || next == '\r')
				{
					idx++;
					continue;
				}

				if (next == '.')
				{
					string nodeName = GetBuf();
					// The name before '.' is read from the current object. A null value writes
					// nothing for that name or for its whole sub-path.
					object ret = (GetStackTop() as DTO).GetFieldValue(nodeName);
					if (ret == null)
					{
						ProcessNull(nodeName, len);
						continue;
					}

                    AppendByBuf(nodeName);

					if (ret is IList)
					{
						IList list = ret as IList;
						sb.Append("[");

						// Leaves idx on the ',' or '}' after the detail path; the continue skips
						// idx++ so the main loop still writes that separator or closes the object.
						string path = GetDetailPath();//获取集合详细path
						bool hasItem = false;

                        // Each element must be a DTO, since foreach casts it. Each one gets its
                        // own parser, which writes "{...}" into the shared sb; an empty list
                        // writes "[]".
                        foreach (DTO item in list)
						{
							if (hasItem)
							{
								sb.Append(",");
							}

							PathTreeParser parser = new PathTreeParser();
							parser.path = path;
							parser.dto = item;
							parser.sb = this.sb;
							parser.Run();

							hasItem = true;
						}
						sb.Append("]");
						continue;
					}
					else
					{
                        sb.Append("{");
						dtoStack.Push(ret);

                        // Without braces, as in "A.B.C", these objects are closed together at the
                        // next ',' or '}' instead of by a matching '}'.
                        if (GetNext() != '{')
                        {
                            autoCloseDTO++;
                        }
                        else
                        {
                            // A braced object counts its own; the enclosing count resumes at its '}'.
                            autoCloseSaved.Push(autoCloseDTO);
                            autoCloseDTO = 0;
                        }
					}
				}
				else if (next == ',')
				{
					object stackTop = GetStackTop();
                    bool dynamic = false;
                    // Dynamic names are collected only on the root object; nested names are always
                    // written as fields. A dynamic name writes no ',' here, so the ',' after the
                    // previous field serves the next one.
                    if (stackTop == dto)
                    {
                        dynamic = CheckDynamic();
                    }
                    if (!dynamic)
                    {
                        AppendValue();

                        // Example: in "A.B.C,D", A and B are opened unbraced, so at this ','
                        // autoCloseDTO is 2 and the output reads {"A":{"B":{"C":v}},"D":...}. The
                        // Count > 1 check keeps the root from being popped.
                        while (autoCloseDTO > 0)
                        {
                            if (dtoStack.Count > 1)
                            {
                                dtoStack.Pop();
                                sb.Append("}");
                            }
                            autoCloseDTO--;
                        }
                        sb.Append(",");
                    }

                }
				else if (next == '{')
				{
					//由.{} 处理
				}
				else if (next == '}')
				{
                    // Writes the last name inside the braces, closes any unbraced objects opened
                    // inside them, closes the braced object itself, and then restores the outer
                    // auto-close count.
                    AppendValue();

					while (autoCloseDTO > 0)
					{
						if (dtoStack.Count > 1)
						{
							dtoStack.Pop();
							sb.Append("}");
						}
						autoCloseDTO--;
					}

					dtoStack.Pop();
					sb.Append("}");
					autoCloseDTO = autoCloseSaved.Pop();
				}
				else
				{
					buf.Add(next);
				}
				idx++;
			}

			// Always reached with at least the root on the stack, so the last name and the closing
			// braces are written here.
			if (dtoStack.Count > 0)
			{
                ClearBuf();
            }
        }
        /// <summary>
        /// Writes the collected names as
        /// "DynamicPropertyKeys":["X","Y"],"DynamicPropertyValues":[v1,v2]. The two arrays follow
        /// the dictionary's key and value order, which match. Nothing is written when no names were
        /// collected, and dynamic is emptied afterwards.
        /// </summary>
        private void AppendDynamic()
        {
            if (dynamic.Count > 0)
            {
                sb.Append("\"DynamicPropertyKeys\":[");
                bool isFirst = true;
                foreach (var item in dynamic.Keys)
                {
                    if (!isFirst)
                    {
                        sb.Append(",");
                    }
                    sb.Append(JavaScriptUtil.QuoteString(item));
                    isFirst = false;
                }
                sb.Append("],");

                isFirst = true;
                sb.Append("\"DynamicPropertyValues\":[");
                foreach (var item in dynamic.Values)
                {
                    if (!isFirst)
                    {
                        sb.Append(",");
                    }
                    if (item != null)
                    {
                        // DTO values get the dynamic field sameDynamicField set to true before
                        // serialization, as in AppendValue.
                        if (item is DTO)
                        {
                            ((DTO)item).SetDynamicFieldValue("sameDynamicField", true);
                        }
                        sb.Append(AjaxPro.JavaScriptSerializer.Serialize(item));
                    }
                    else
                    {
                        sb.Append("null");
                    }

                    isFirst = false;
                }
                sb.Append("]");

                dynamic.Clear();
            }
        }

        /// <summary>
        /// A name that matches a property of the top DTO is an ordinary field. The lookup is
        /// case-insensitive reflection and covers public or non-public, static or instance
        /// properties. Any other name has its value stored in dynamic and buf cleared, so it is not
        /// written as a field. Dictionary.Add throws on a name that was already collected.
        /// </summary>
        private bool CheckDynamic()
        {
            string name = GetBuf();
            if (string.IsNullOrEmpty(name))
            {
                return false;
            }
            if (GetStackTop() is DTO dto)
            {
                var pi = dto.GetType().GetProperty(name, BindingFlags.Public
                                                       | BindingFlags.Static
                                                       | BindingFlags.NonPublic
                                                       | BindingFlags.Instance
                                                       | BindingFlags.IgnoreCase);
                if (pi != null)//非动态属性
                {
                    return false;
                }
                else
                {
                    dynamic.Add(name, dto.GetFieldValue(name));
                    ClearBufRaw();
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Skips the rest of a null field's path and stops on the ',' or '}' that ends it at depth
        /// 0, or at the end. For example, with "A.{B,C},D" and A null, idx stops on the ',' before
        /// D.
        /// </summary>
        private void ProcessNull(string name, int len)
		{
			Stack tmpStack = new Stack();
			while (idx < len)
			{
				char next = paths[idx];
				if (next == ',')
				{
					if (tmpStack.Count == 0)
					{
						break;
					}
					else
					{
						idx++;
						continue;
					}
				}

				if (next == '}')
				{
					if (tmpStack.Count == 0)
					{
						break;
					}
					else
					{
						tmpStack.Pop();
					}
				}
				else if (next == '{')
				{
					tmpStack.Push(1);
				}
				idx++;
			}

			ClearBufRaw();
			// Removes the ',' after the previous field. The ',' or '}' found above is then handled
			// by the main loop, which writes the separator again or closes the object, so no comma
			// is left before a '}'.
			if (sb[sb.Length - 1] == ',')
			{
				sb.Remove(sb.Length - 1, 1);
			}
			else if (autoCloseDTO == 0 && idx < len && paths[idx] == ',')
			{
				// The object is still empty after its '{', so a stop ',' is skipped and the object
				// does not begin with a ','. In an unbraced object that ',' closes it, and stays.
				idx++;
			}
		}

        /// <summary>
        /// Collects the path after the '.' up to the ',' or the enclosing '}' at depth 0, braces
        /// included. Example:
        /// ".{Code,Name},X" yields "{Code,Name}", whose braces the child Run strips.
        /// </summary>
        private string GetDetailPath()
        {
            Stack tmpStack = new Stack();
            List<char> buf = new List<char>();
            int len = paths.Length;
            // Starts just after the '.' and leaves idx on the stopping ',' or '}', or at len.
            int i = idx + 1;
            for (; i < len; i++)
            {
                if (paths[i] == ',')
                {
                    if (tmpStack.Count == 0)
                    {
                        break;
                    }
                    else
                    {
                        buf.Add(paths[i]);
                        continue;
                    }
                }
                if (paths[i] == '{')
                {
                    tmpStack.Push("{");
                    buf.Add(paths[i]);
                }
                else if (paths[i] == '}')
                {
                    if (tmpStack.Count == 0)
                    {
                        break;
                    }
                    tmpStack.Pop();
                    buf.Add(paths[i]);
                }
                else
                {
                    buf.Add(paths[i]);
                }
            }
            this.idx = i;
            return new string(buf.ToArray());
        }

        private void ClearBufRaw()
        {
            this.buf.Clear();
        }

        private string GetBuf()
        {
            if (this.buf.Count == 0)
            {
                return string.Empty;
            }
            return new string(this.buf.ToArray());
        }

        /// <summary>
        /// Writes the quoted name and ':'; the caller then writes the value.
        /// </summary>
        private string AppendByBuf(string name)
        {
            ClearBufRaw();
            sb.Append(JavaScriptUtil.QuoteString(name));
            sb.Append(":");
            return name;
        }

        /// <summary>
        /// Writes the buffered name as a key and returns it. When buf is empty, as after "}," or
        /// after a dynamic name, it returns empty and writes nothing.
        /// </summary>
        private string FlushBuf()
        {
            string buf = GetBuf();
            if (string.IsNullOrEmpty(buf))
            {
                return string.Empty;
            }
            AppendByBuf(buf);
            return buf;
        }

        /// <summary>
        /// Writes the value of the buffered name from the top object, using GetFieldValue when the
        /// top is a DTO. Otherwise the top is taken as an EnumItem, where only id, code and name,
        /// in any case, give a value and other names give null.
        /// </summary>
        private void AppendValue()
        {
            string nodeName = FlushBuf();
            if (string.IsNullOrEmpty(nodeName))
            {
                return;
            }

            DTO dto = GetStackTop() as DTO;
            if (dto == null)//EnumItem.id EnumItem.code EnumItem.name
            {
                EnumItem enumItem = GetStackTop() as EnumItem;
                object enumValue = null;
                switch (nodeName.ToLower())
                {
                    case "id":
                        enumValue = enumItem.Id;
                        break;

                    case "code":
                        enumValue = enumItem.Code;
                        break;

                    case "name":
                        enumValue = enumItem.Name;
                        break;

                    default:
                        break;
                }
                JavaScriptSerializer.Serialize(enumValue, sb);
                return;
            }
            object value = dto.GetFieldValue(nodeName);
            if (value is DTO)
            {
                ((DTO)value).SetDynamicFieldValue("sameDynamicField", true);
            }
            JavaScriptSerializer.Serialize(value, sb);
        }

        private object GetStackTop()
        {
            return dtoStack.Peek();
        }

        /// <summary>
        /// Peeks at the character after the current '.', which tells a braced object from an
        /// unbraced one.
        /// </summary>
        private char GetNext()
        {
            return paths[idx + 1];
        }

        /// <summary>
        /// Finishes the object once the path ends. A trailing dynamic name goes straight to
        /// AppendDynamic, with the ',' after the previous field as separator. Otherwise the last
        /// field is written, open objects are closed, and a ',' separates the arrays when there are
        /// any. The final loop closes the root, which for a child parser closes the item's object.
        /// </summary>
        private void ClearBuf()
        {
            if (GetStackTop() == dto && CheckDynamic())
            {
                AppendDynamic();
            }
            else
            {
                AppendValue();
                // Objects left open by an unbraced path close first, so the dynamic arrays go to
                // the root.
                while (dtoStack.Count > 1)
                {
                    sb.Append("}");
                    dtoStack.Pop();
                }
                if (dynamic.Count>0)
                {
                    sb.Append(",");
                }
                AppendDynamic();
            }
            while (dtoStack.Count > 0)
            {
                sb.Append("}");
                dtoStack.Pop();
            }
        }
        #endregion 重写path，分析格式，sql
    }
}
