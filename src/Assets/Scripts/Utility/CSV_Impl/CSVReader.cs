/*
 * Reads a text file line by line and splits each line on commas into a string array supplied by
 * the caller. A double quote toggles a quoted section, in which commas stay part of the field and
 * the quote characters themselves are dropped.
 */
using System;
using System.IO;

public class CSVReader : IDisposable {
    
    private StreamReader reader;

    private bool disposed = false;

    public CSVReader(string path) {
        FileStream fileStream = File.Open(path, FileMode.Open, FileAccess.Read);
        BufferedStream bufferedStream = new BufferedStream(fileStream);
        reader = new StreamReader(bufferedStream);
    }

    /// <summary>
    /// Returns false at end of file. posts must have a slot for every field of the line; slots past
    /// this line's last field keep values from earlier lines.
    /// </summary>
    public bool ReadNextLine(string[] posts) {

        string line = reader.ReadLine();
        if (line == null)
            return false;

        SplitPosts(line, posts);

        return true;
    }

    /// <summary>
    /// Tracing a,"b,c",d gives a, then b,c, then d. An opening quote resets start, so text before
    /// it is dropped: x"y" gives y.
    /// </summary>
    private static void SplitPosts(string text, string[] posts) {
        bool enQuote = false;
        int postIndex = 0;
        int start = 0;
        int length = 0;

        for (int i = 0; i < text.Length; i++) {
            bool isDivider = text[i] == ',' && !enQuote;

            if (isDivider) {
                posts[postIndex] = text.Substring(start, length);
                postIndex++;
                start = i + 1;
                length = 0;
            } else if (text[i] == '\"') {
                if (!enQuote) {
                    start = i + 1;
                    length = 0;
                }

                enQuote = !enQuote;
            } else {
                length++;
            }
        }

        // Stores the field after the last comma; an empty line yields one empty field.
        posts[postIndex] = text.Substring(start, length);
        postIndex++;
    }

    public void Close() {
        reader.Close();
    }

    protected virtual void Dispose(bool disposing) {
        if (!this.disposed) {
            if (disposing) {
                if (reader != null) {
                    reader.Dispose();
                }
            }

            this.disposed = true;
        }
    }

    public void Dispose() {
        Dispose(true);
        // Prevent finalization since we have already disposed of this object
        GC.SuppressFinalize(this);
    }
}
