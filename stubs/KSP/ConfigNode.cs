// Stand-in for KSP's ConfigNode: named values in order and child nodes, read from and written to
// KSP's text format ("key = value" lines, "NAME { ... }" blocks, "//" comments).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

public class ConfigNode
{
    public sealed class Value
    {
        public string name;
        public string value;

        public Value(string name, string value)
        {
            this.name = name;
            this.value = value;
        }
    }

    public string name;
    public readonly List<Value> values = new List<Value>();
    public readonly List<ConfigNode> nodes = new List<ConfigNode>();

    public ConfigNode(string name)
    {
        this.name = name;
    }

    private static string Text(object value)
    {
        return Convert.ToString(value, CultureInfo.InvariantCulture);
    }

    public void AddValue(string name, object value)
    {
        values.Add(new Value(name, Text(value)));
    }

    /// <summary>The first value with that name, or null.</summary>
    public string GetValue(string name)
    {
        Value found = values.Find(v => v.name == name);
        return found != null ? found.value : null;
    }

    public string[] GetValues(string name)
    {
        return values.FindAll(v => v.name == name).ConvertAll(v => v.value).ToArray();
    }

    public bool SetValue(string name, object value, bool createIfNotFound)
    {
        Value found = values.Find(v => v.name == name);
        if (found != null)
        {
            found.value = Text(value);
            return true;
        }
        if (!createIfNotFound) return false;
        AddValue(name, value);
        return true;
    }

    public void ClearValues()
    {
        values.Clear();
    }

    public ConfigNode AddNode(string name)
    {
        var node = new ConfigNode(name);
        nodes.Add(node);
        return node;
    }

    public ConfigNode AddNode(ConfigNode node)
    {
        nodes.Add(node);
        return node;
    }

    public ConfigNode GetNode(string name)
    {
        return nodes.Find(n => n.name == name);
    }

    public ConfigNode[] GetNodes(string name)
    {
        return nodes.FindAll(n => n.name == name).ToArray();
    }

    public void RemoveNode(string name)
    {
        int index = nodes.FindIndex(n => n.name == name);
        if (index >= 0) nodes.RemoveAt(index);
    }

    public ConfigNode CreateCopy()
    {
        var copy = new ConfigNode(name);
        foreach (Value v in values) copy.values.Add(new Value(v.name, v.value));
        foreach (ConfigNode n in nodes) copy.nodes.Add(n.CreateCopy());
        return copy;
    }

    /// <summary>KSP's text form of this node's values and child nodes, tab-indented.</summary>
    public override string ToString()
    {
        var builder = new StringBuilder();
        Write(builder, 0);
        return builder.ToString();
    }

    private void Write(StringBuilder builder, int depth)
    {
        string indent = new string('\t', depth);
        foreach (Value v in values) builder.Append(indent).Append(v.name).Append(" = ").Append(v.value).Append('\n');
        foreach (ConfigNode n in nodes)
        {
            builder.Append(indent).Append(n.name).Append('\n').Append(indent).Append("{\n");
            n.Write(builder, depth + 1);
            builder.Append(indent).Append("}\n");
        }
    }

    public void Save(string path)
    {
        File.WriteAllText(path, ToString());
    }

    public static ConfigNode Load(string path)
    {
        return File.Exists(path) ? Parse(File.ReadAllText(path)) : null;
    }

    /// <summary>Reads KSP text into a root node holding its top-level values and nodes.</summary>
    public static ConfigNode Parse(string text)
    {
        var root = new ConfigNode("root");
        var stack = new Stack<ConfigNode>();
        stack.Push(root);
        string pendingName = null;
        foreach (string rawLine in text.Replace("\r", string.Empty).Split('\n'))
        {
            string line = rawLine;
            int comment = line.IndexOf("//", StringComparison.Ordinal);
            if (comment >= 0) line = line.Substring(0, comment);
            while (line.Trim().Length > 0)
            {
                line = line.Trim();
                int brace = line.IndexOfAny(new[] { '{', '}' });
                int equals = line.IndexOf('=');
                if (brace < 0 || (equals >= 0 && equals < brace))
                {
                    if (equals >= 0)
                    {
                        string valueText = line.Substring(equals + 1);
                        int close = valueText.IndexOf('}');
                        string rest = string.Empty;
                        if (close >= 0) { rest = valueText.Substring(close); valueText = valueText.Substring(0, close); }
                        stack.Peek().values.Add(new Value(line.Substring(0, equals).Trim(), valueText.Trim()));
                        line = rest;
                    }
                    else
                    {
                        pendingName = line;
                        line = string.Empty;
                    }
                    continue;
                }
                string before = line.Substring(0, brace).Trim();
                if (line[brace] == '{')
                {
                    var node = new ConfigNode(before.Length > 0 ? before : pendingName ?? string.Empty);
                    stack.Peek().nodes.Add(node);
                    stack.Push(node);
                    pendingName = null;
                }
                else
                {
                    if (before.Length > 0) pendingName = before;
                    if (stack.Count > 1) stack.Pop();
                }
                line = line.Substring(brace + 1);
            }
        }
        return root;
    }
}
