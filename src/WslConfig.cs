/// <summary>
/// Holds a settings file as a list of raw lines, either loaded from the file at FilePath or parsed
/// from text, and edits it by section and key so that untouched lines keep their exact text. Get
/// and Set find entries through Find, which tracks the current section by matching header lines.
/// Text rebuilds the content, and Save writes it through a temporary file after making a backup
/// copy. A failed Load is remembered so that Save refuses to write rather than replace a file it
/// could not read.
/// </summary>
internal class WslConfig {
    private readonly System.Collections.Generic.List<string> lines = new System.Collections.Generic.List<string>();
    private System.Exception loadError;
    public static WslConfig Load() {
        WslConfig config = new WslConfig();
        try {
            if (System.IO.File.Exists(FilePath)) {
                config.lines.AddRange(System.IO.File.ReadAllLines(FilePath));
            }
        } catch (System.Exception e) {
            // The error is stored rather than thrown, so reads still work on an empty config while
            // Save rethrows it.
            config.loadError = e;
        }
        return config;
    }
    public static WslConfig Parse(string text) {
        WslConfig config = new WslConfig();
        config.lines.AddRange((text ?? string.Empty).Replace(gh.S("VqY="), gh.S("UQ==")).Split(new char[]{'\n'}));
        // Removes only the one empty entry that a final line break leaves, so "a\nb\n" gives two
        // lines, not three.
        if (config.lines.Count > 0 && config.lines[config.lines.Count - 1] == string.Empty) {
            config.lines.RemoveAt(config.lines.Count - 1);
        }
        return config;
    }
    public string Text {
        get {
            // A separator is appended after the last line too.
            return string.Join(gh.S("VqY="), lines.ToArray()) + gh.S("VqY=");
        }
    }
    public void Save() {
        if (loadError != null) {
            throw loadError;
        }
        // Content goes to a side file first, so a failed write leaves the existing file as it was.
        string tempPath = FilePath + gh.S("");
        System.IO.File.WriteAllText(tempPath, Text, new System.Text.UTF8Encoding(false));
        if (System.IO.File.Exists(FilePath)) {
            try {
                // A failed backup is ignored; the delete and move still happen.
                System.IO.File.Copy(FilePath, FilePath + gh.S("dc6cJQ=="), true);
            } catch {
            }
            System.IO.File.Delete(FilePath);
        }
        System.IO.File.Move(tempPath, FilePath);
    }
    /// <summary>
    /// Returns the index of the first matching key line (case-insensitive) inside the named
    /// section, or -1. The out values are complete only when -1 is returned, which is the only case
    /// where Set reads them. sectionStart is the section's last header, and sectionEnd is the next
    /// header or lines.Count.
    /// </summary>
    private int Find(string section, string key, out int sectionEnd, out int sectionStart) {
        sectionStart = -1;
        sectionEnd = -1;
        string current = string.Empty;
        for (int i = 0; i < lines.Count; i++) {
            string line = lines[i].Trim();
            System.Text.RegularExpressions.Match header = System.Text.RegularExpressions.Regex.Match(line, gh.S(""));
            if (header.Success) {
                if (current.Equals(section, System.StringComparison.OrdinalIgnoreCase) && sectionEnd < 0) {
                    sectionEnd = i;
                }
                current = header.Groups[1].Value.Trim();
                if (current.Equals(section, System.StringComparison.OrdinalIgnoreCase)) {
                    sectionStart = i;
                    // A repeated header restarts the range, so new keys go into the section's last
                    // occurrence.
                    sectionEnd = -1;
                }
            } else {
                if (!current.Equals(section, System.StringComparison.OrdinalIgnoreCase)) {
                    continue;
                }
                System.Text.RegularExpressions.Match entry = System.Text.RegularExpressions.Regex.Match(line, gh.S(""));
                if (entry.Success && entry.Groups[1].Value.Equals(key, System.StringComparison.OrdinalIgnoreCase)) {
                    return i;
                }
            }
        }
        if (sectionStart >= 0 && sectionEnd < 0) {
            sectionEnd = lines.Count;
        }
        return -1;
    }
    public string Get(string section, string key, string def = "") {
        int sectionEnd, sectionStart;
        int index = Find(section, key, out sectionEnd, out sectionStart);
        if (index < 0) {
            return def;
        }
        // "memory = 8GB # note" yields "8GB". Without '=', IndexOf gives -1 and the whole line is
        // used.
        string value = lines[index].Substring(lines[index].IndexOf('=') + 1);
        int comment = value.IndexOf('#');
        if (comment >= 0) {
            value = value.Substring(0, comment);
        }
        return value.Trim();
    }
    public void Set(string section, string key, string value) {
        int sectionEnd, sectionStart;
        int index = Find(section, key, out sectionEnd, out sectionStart);
        // A null or empty value deletes the entry instead of writing an empty one.
        if (string.IsNullOrEmpty(value)) {
            if (index >= 0) {
                lines.RemoveAt(index);
            }
            return;
        }
        string line = key + gh.S("Zg==") + value;
        if (index >= 0) {
            // The replacement drops the line's original indentation and trailing comment.
            lines[index] = line;
            return;
        }
        if (sectionStart < 0) {
            // Adds a blank separator unless the file already ends with one.
            if (lines.Count > 0 && lines[lines.Count - 1].Trim() != string.Empty) {
                lines.Add(string.Empty);
            }
            lines.Add(gh.S("AA==") + section + gh.S("Bg=="));
            lines.Add(line);
            return;
        }
        int insertAt = sectionEnd;
        // Steps back over trailing blank lines. With a header at 3, entries at 4–5, a blank at 6
        // and the next header at 7, sectionEnd is 7 and insertAt becomes 6. It never moves above
        // the line right after the header.
        for (; insertAt > sectionStart + 1 && lines[insertAt - 1].Trim() == string.Empty; insertAt--) {
        }
        lines.Insert(insertAt, line);
    }
    public static double Gb(string v, double def) {
        System.Text.RegularExpressions.Match match = System.Text.RegularExpressions.Regex.Match(v ?? string.Empty, gh.S(""), System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        if (!match.Success) {
            return def;
        }
        // The invariant culture makes '.' the decimal point whatever the machine's locale.
        double number = double.Parse(match.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
        string unit = match.Groups[2].Value.ToUpperInvariant();
        // One unit prefix divides by 1024 and another multiplies; any other leaves the number as
        // is, e.g. 512 with the dividing unit gives 0.5.
        return unit.StartsWith(gh.S("Fg==")) ? number / 1024d : unit.StartsWith(gh.S("Dw==")) ? number * 1024d : number;
    }
    /// <summary>
    /// Public and writable, so callers can redirect it before Load or Save. It resolves under the
    /// user profile folder.
    /// </summary>
    public static string FilePath = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile), gh.S("dduOIvyfL/SKUw=="));
}
