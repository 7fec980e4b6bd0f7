// Stand-in of Kerbal Space Program's ConfigNode for running UnknownPartSkipper
// without the game: named values (a name may repeat, order kept) and child
// nodes, read from and written back in KSP's text format.
using System.Collections.Generic;
using System.IO;
using System.Text;

public class ConfigNode
{
    public string name;
    private readonly List<KeyValuePair<string, string>> values = new List<KeyValuePair<string, string>>();
    private readonly List<ConfigNode> nodes = new List<ConfigNode>();

    public ConfigNode(string name)
    {
        this.name = name;
    }

    public ConfigNode[] GetNodes(string name)
    {
        return nodes.FindAll(n => n.name == name).ToArray();
    }

    public string GetValue(string name)
    {
        int i = values.FindIndex(v => v.Key == name);
        return i >= 0 ? values[i].Value : null;
    }

    public string[] GetValues(string name)
    {
        return values.FindAll(v => v.Key == name).ConvertAll(v => v.Value).ToArray();
    }

    public void AddValue(string name, string value)
    {
        values.Add(new KeyValuePair<string, string>(name, value));
    }

    public void RemoveValue(string name)
    {
        int i = values.FindIndex(v => v.Key == name);
        if (i >= 0) values.RemoveAt(i);
    }

    public void AddNode(ConfigNode node)
    {
        nodes.Add(node);
    }

    public void RemoveNode(ConfigNode node)
    {
        nodes.Remove(node);
    }

    public static ConfigNode Load(string path)
    {
        return Parse(File.ReadAllText(path));
    }

    // "name = value" lines, a node's name on its own line followed by
    // "{" ... "}", and "//" comments. The returned root node has no name.
    public static ConfigNode Parse(string text)
    {
        ConfigNode root = new ConfigNode("");
        Stack<ConfigNode> open = new Stack<ConfigNode>();
        open.Push(root);
        string nodeName = "";
        foreach (string raw in text.Split('\n'))
        {
            string line = raw;
            int comment = line.IndexOf("//");
            if (comment >= 0) line = line.Substring(0, comment);
            line = line.Trim();

            int eq = line.IndexOf('=');
            if (line == "{")
            {
                ConfigNode child = new ConfigNode(nodeName);
                open.Peek().AddNode(child);
                open.Push(child);
            }
            else if (line == "}")
                open.Pop();
            else if (eq >= 0)
                open.Peek().AddValue(line.Substring(0, eq).Trim(), line.Substring(eq + 1).Trim());
            else if (line.Length > 0)
                nodeName = line;
        }
        return root;
    }

    public override string ToString()
    {
        StringBuilder sb = new StringBuilder();
        Write(sb, "");
        return sb.ToString();
    }

    // A node without a name (a whole file) is written without braces.
    private void Write(StringBuilder sb, string indent)
    {
        string inner = name == "" ? indent : indent + "\t";
        if (name != "") sb.Append(indent + name + "\n" + indent + "{\n");
        foreach (KeyValuePair<string, string> v in values)
            sb.Append(inner + v.Key + " = " + v.Value + "\n");
        foreach (ConfigNode n in nodes)
            n.Write(sb, inner);
        if (name != "") sb.Append(indent + "}\n");
    }
}
