// Stand-in for the game's ConfigNode and GameDatabase: parses and writes the game's config text
// (NAME { key = value  CHILD { ... } }), and reads every *.cfg under <root>/GameData/.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

public class ConfigNode
{
    public class Value
    {
        public string name;
        public string value;
        public Value(string name, string value) { this.name = name; this.value = value; }
    }

    public string name;
    public readonly List<Value> values = new List<Value>();
    public readonly List<ConfigNode> nodes = new List<ConfigNode>();

    public ConfigNode() : this("") { }
    public ConfigNode(string name) { this.name = name; }

    public int CountValues => values.Count;
    public int CountNodes => nodes.Count;

    public void AddValue(string key, object value) => values.Add(new Value(key, value?.ToString() ?? ""));
    public bool HasValue(string key) => values.Any(v => v.name == key);
    public string GetValue(string key) => values.FirstOrDefault(v => v.name == key)?.value;
    public string[] GetValues(string key) => values.Where(v => v.name == key).Select(v => v.value).ToArray();
    public bool TryGetValue(string key, ref string value) { if (!HasValue(key)) return false; value = GetValue(key); return true; }
    public bool TryGetValue(string key, ref bool value) => TryParse(key, ref value, bool.Parse);
    public bool TryGetValue(string key, ref int value) => TryParse(key, ref value, s => int.Parse(s, CultureInfo.InvariantCulture));
    public bool TryGetValue(string key, ref float value) => TryParse(key, ref value, s => float.Parse(s, CultureInfo.InvariantCulture));
    public bool TryGetValue(string key, ref double value) => TryParse(key, ref value, s => double.Parse(s, CultureInfo.InvariantCulture));
    public bool TryGetValue(string key, ref UnityEngine.Vector3 value) => TryParse(key, ref value, s =>
    {
        float[] f = s.Split(',').Select(x => float.Parse(x, CultureInfo.InvariantCulture)).ToArray();
        return new UnityEngine.Vector3(f[0], f[1], f[2]);
    });

    public bool TryGetEnum<T>(string key, ref T value, T defaultValue) where T : struct, Enum
    {
        value = defaultValue;
        return TryParse(key, ref value, s => Enum.Parse<T>(s, true));
    }

    private bool TryParse<T>(string key, ref T value, Func<string, T> parse)
    {
        try
        {
            if (!HasValue(key)) return false;
            value = parse(GetValue(key));
            return true;
        }
        catch (FormatException) { return false; }
    }

    public bool RemoveValue(string key) => values.RemoveAll(v => v.name == key) > 0;

    public bool SetValue(string key, object value, bool createIfNotFound = false)
    {
        Value v = values.FirstOrDefault(x => x.name == key);
        if (v != null)
            v.value = value?.ToString() ?? "";
        else if (createIfNotFound)
            AddValue(key, value);
        return v != null || createIfNotFound;
    }

    public ConfigNode AddNode(string nodeName) => AddNode(new ConfigNode(nodeName));
    public ConfigNode AddNode(ConfigNode node) { nodes.Add(node); return node; }
    public bool HasNode(string nodeName) => nodes.Any(n => n.name == nodeName);
    public ConfigNode GetNode(string nodeName) => nodes.FirstOrDefault(n => n.name == nodeName);
    public ConfigNode[] GetNodes(string nodeName) => nodes.Where(n => n.name == nodeName).ToArray();
    public ConfigNode[] GetNodes() => nodes.ToArray();
    public void RemoveNodes(string nodeName) => nodes.RemoveAll(n => n.name == nodeName);

    /// <summary>A deep copy.</summary>
    public ConfigNode CreateCopy()
    {
        var copy = new ConfigNode(name);
        foreach (Value v in values)
            copy.AddValue(v.name, v.value);
        foreach (ConfigNode n in nodes)
            copy.AddNode(n.CreateCopy());
        return copy;
    }

    /// <summary>Parses config text into a root node holding the top-level values and nodes.</summary>
    public static ConfigNode Parse(string text)
    {
        var root = new ConfigNode("root");
        var stack = new Stack<ConfigNode>();
        stack.Push(root);
        string pendingName = null;
        foreach (string rawLine in text.Split('\n'))
        {
            string line = rawLine;
            int comment = line.IndexOf("//", StringComparison.Ordinal);
            if (comment >= 0)
                line = line.Substring(0, comment);
            int start = 0;
            for (int i = 0; i <= line.Length; i++)
            {
                char c = i < line.Length ? line[i] : '\n';
                if (c != '{' && c != '}' && c != '\n')
                    continue;
                string piece = line.Substring(start, i - start).Trim();
                start = i + 1;
                if (piece.Length > 0)
                {
                    int eq = piece.IndexOf('=');
                    if (eq >= 0)
                    {
                        stack.Peek().AddValue(piece.Substring(0, eq).Trim(), piece.Substring(eq + 1).Trim());
                        pendingName = null;
                    }
                    else
                        pendingName = piece;
                }
                if (c == '{')
                {
                    stack.Push(stack.Peek().AddNode(pendingName ?? ""));
                    pendingName = null;
                }
                else if (c == '}' && stack.Count > 1)
                {
                    stack.Pop();
                    pendingName = null;
                }
            }
        }
        return root;
    }

    /// <summary>Reads a config file; null when it is missing.</summary>
    public static ConfigNode Load(string fileFullName) =>
        File.Exists(fileFullName) ? Parse(File.ReadAllText(fileFullName)) : null;

    /// <summary>Writes this node's contents (not its own name) to a file.</summary>
    public bool Save(string fileFullName)
    {
        var sb = new StringBuilder();
        WriteContents(sb, 0);
        File.WriteAllText(fileFullName, sb.ToString());
        return true;
    }

    private void WriteContents(StringBuilder sb, int depth)
    {
        string indent = new string('\t', depth);
        foreach (Value v in values)
            sb.Append(indent).Append(v.name).Append(" = ").Append(v.value).Append('\n');
        foreach (ConfigNode n in nodes)
        {
            sb.Append(indent).Append(n.name).Append('\n').Append(indent).Append("{\n");
            n.WriteContents(sb, depth + 1);
            sb.Append(indent).Append("}\n");
        }
    }

    public override string ToString()
    {
        var sb = new StringBuilder();
        sb.Append(name).Append("\n{\n");
        WriteContents(sb, 1);
        sb.Append("}\n");
        return sb.ToString();
    }
}

public class GameDatabase
{
    /// <summary>
    /// This stays null until Load runs, so anything reaching GetConfigNodes through Instance fails
    /// before then. In the game the database instance exists from startup.
    /// </summary>
    public static GameDatabase Instance { get; private set; }

    private readonly List<ConfigNode> configs = new List<ConfigNode>();

    /// <summary>Stand-in host: reads every *.cfg under GameData/ of the game's root folder (and the stand-in's own data folders).</summary>
    public static void Load(params string[] gameDataFolders)
    {
        var db = new GameDatabase();
        foreach (string gameDataFolder in gameDataFolders.Where(Directory.Exists))
            foreach (string file in Directory.GetFiles(gameDataFolder, "*.cfg", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
                db.configs.AddRange(ConfigNode.Load(file).GetNodes());
        Instance = db;
    }

    public ConfigNode[] GetConfigNodes(string typeName) => configs.Where(n => n.name == typeName).ToArray();
}
