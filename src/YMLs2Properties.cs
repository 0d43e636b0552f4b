/*
 * Converts game localisation files between a quoted yml form and a key=value properties form, and
 * merges translated properties back into the game's files. With command-line paths, Main sends
 * each file to Yml2Properties, which writes NAME.properties in the working directory, turning ':'
 * in keys into '코' and, on lines containing '#', square brackets into braces. Without arguments,
 * every file in KoreanFromServer goes to Properties2Yml, which reverses those mappings, matches
 * keys against localisation/NAME.yml (NAME with "_ko" removed) and overwrites that file.
 * Symbol-count mismatches found while merging go to the console and Error.txt through DebugLog.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Text.RegularExpressions;

namespace stellarisYml2Properties
{
    class Program
    {        
        static void Main(string[] args)
        {
            // Any argument selects the yml-to-properties direction, and the folder scan below is
            // skipped.
            if (args.Length > 0)
            {
                Yml2Properties(args);
                return;
            }
            // Resolved against the working directory, like localisation and Error.txt; every file
            // in it, whatever its extension, is treated as a translated properties file.
            DirectoryInfo Direc = new DirectoryInfo(@"KoreanFromServer");
            if (!Direc.Exists)
            { 
                Console.WriteLine("KoreanFromServer 폴더가 없습니다. 프로그램을 종료합니다.");
                Console.ReadLine();
                return;
            }
            List<string> files = new List<string>();
            foreach (var file in Direc.GetFiles())
            {
                files.Add(file.FullName);
            }
            args = files.ToArray();
           
            Properties2Yml(args);            
        }

        /// <summary>
        /// Per file, builds a map from yml key to a finished output line, then walks the original
        /// yml so its line order and untranslated keys are kept while translated keys are replaced.
        /// </summary>
        private static void Properties2Yml(string[] args)
        {
            foreach (string str in args)
            {
                StreamReader srRead = new StreamReader(str, Encoding.UTF8); //번역본          
                
                DirectoryInfo Direc = new DirectoryInfo(@"localisation");
                if (!Direc.Exists)
                {
                    Console.WriteLine("게임이 설치된 폴더에서 실행하여 주세요.");
                }
                // Path example: KoreanFromServer/events_ko.properties maps to
                // localisation/events.yml.
                StreamReader src = new StreamReader(Path.Combine("localisation", Path.GetFileNameWithoutExtension(str).Replace("_ko", "") + ".yml")); //원본                

                Dictionary<string, string> dic = new Dictionary<string, string>();
                foreach (var item in srRead.ReadToEnd().Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    string line = item.Replace('ʺ', '"');
                    // The key is everything before the first '='; '코' is turned back into ':' so
                    // 'KEY코0' matches the yml key 'KEY:0'.
                    string key = line.Substring(0, line.IndexOf('=')).Replace('코', ':');
                    // Example: 'KEY코0=Hello {x}' gives val '=Hello [x]'; neither of the first two
                    // chars is a quote, so it becomes '"=Hello [x]', then '"=Hello [x]"', then the
                    // '"=' fix yields '"Hello [x]"' and the stored line is ' KEY:0 "Hello [x]"'.
                    string val = line.Substring(line.IndexOf('='), (line.Length - line.IndexOf('=')))
                                .Replace("=\\ \"", " \"")
                                .Replace("=\"", " \"")
                                .Replace("\\!", "!")
                                .Replace("\\:", ":")
                                .Replace("\\=", "=")
                                .Replace("\\ ", " ")
                                .Replace("\\#", "#")
                                .Replace("\\\\", "\\")
                                .Replace('{', '[')
                                .Replace('}', ']');
                    if (val.Length > 1)
                    {
                        // Two positions are checked because val starts either with '=' or, after
                        // the replacements above, with a space before the quote.
                        if (val[0] != '"' && val[1] != '"')
                            val = '"' + val;

                        // Likewise at the end, so a value already ending in '"' or '" ' gets no
                        // extra quote.
                        if (val[val.Length - 1] != '"' && val[val.Length - 2] != '"')
                            val = val + '"';
                    }
                    // Removes the '=' left between a prepended quote and the text.
                    if (val.Contains("\"="))
                        val = val.Replace("\"=", "\"");

                    if (val.Contains("\"\""))
                        val = val.Replace("\"\"", "\"");

                    // A bare '=' is one character long, so it skipped the quoting above; it
                    // becomes an empty quoted string, giving ' KEY:0 ""'.
                    if (val == "=") //빈 번역
                        val = "\"\"";

                    string value = " " + key + " " + val;
                    // A value that began with ' "' leaves two spaces after the key; this folds
                    // them into one.
                    value = value.Replace("  \"", " \"");

                    dic[key] = value; //같은 키가 다시 나오면 뒤의 번역을 쓴다
                }
                srRead.Close();

                // The source is read fully and closed before the writer below reopens the same
                // path with append false, which truncates it.
                string[] srcLines = src.ReadToEnd().Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                src.Close();

                StreamWriter write = new StreamWriter(Path.Combine("localisation", Path.GetFileNameWithoutExtension(str).Replace("_ko", "") + ".yml"), false); //최종본
                // U+FEFF as the first character makes the file start with a UTF-8 byte order mark,
                // since this StreamWriter does not emit one itself.
                write.Write(Encoding.UTF8.GetChars(new byte[] { 0xEF, 0xBB, 0xBF })); //문서 가장 첫 글자 인코딩방식 UTF-8 변경

                foreach (var item in srcLines)
                {
                    string line = "";

                    // Only the key is taken from this line, so cutting at '#' matters only when
                    // '#' comes before the first quote.
                    if (item.Contains("#"))
                        line = item.Substring(0, item.IndexOf("#"));
                    else
                        line = item;

                    string key = "";

                    // The header and blank lines leave key empty, so the else branch copies them
                    // unchanged.
                    if ((line != "l_english:")
                    && (line.Replace(" ", "") != ""))
                    {
                        int trans = line.IndexOf("\"");
                        try
                        {
                            // With no quote on the line IndexOf gives -1 and Substring throws; the
                            // handler pauses for Enter and copies the original line through
                            // untouched.
                            key = line.Substring(0, trans).Replace(" ", "");
                        }
                        catch (Exception)
                        {
                            Console.WriteLine("---" + Path.GetFileNameWithoutExtension(str) + " 파일에서 번역이 잘못되어 있습니다---");                            
                            Console.WriteLine("---아마도 \"를 빠트렸을 가능성이 큽니다.");
                            Console.WriteLine(line);
                            Console.WriteLine();
                            Console.WriteLine("-엔터를 누르면 이어합니다.");
                            Console.ReadLine();
                            write.Write(item + "\n");
                            continue;
                        }
                    }

                    //원본과 번역본 대조 (paste)
                    if (dic.ContainsKey(key) && key != "")
                    {
                        // Counts of §, $ and £ in the translated line are compared with the full
                        // original line, comment included; a mismatch is only logged and the
                        // translation is still written.
                        MatchCollection dicchk1 = Regex.Matches(dic[key], @"\§");
                        MatchCollection dicchk2 = Regex.Matches(dic[key], @"\$");
                        MatchCollection dicchk3 = Regex.Matches(dic[key], @"\£");

                        MatchCollection itemchk1 = Regex.Matches(item, @"\§");
                        MatchCollection itemchk2 = Regex.Matches(item, @"\$");
                        MatchCollection itemchk3 = Regex.Matches(item, @"\£");
                        
                        if (dicchk1.Count != itemchk1.Count)
                            DebugLog(String.Format("[해당 문자열에 §의 수가 원본과 다릅니다] 파일 명: {0} | 아이디: {1}"
                                , Path.GetFileNameWithoutExtension(str).Replace("_ko", "")
                                , key));
                        if (dicchk2.Count != itemchk2.Count)
                            DebugLog(String.Format("[해당 문자열에 $의 수가 원본과 다릅니다] 파일 명: {0} | 아이디: {1}"
                                , Path.GetFileNameWithoutExtension(str).Replace("_ko", "")
                                , key));
                        if (dicchk3.Count != itemchk3.Count)
                            DebugLog(String.Format("[해당 문자열에 £의 수가 원본과 다릅니다] 파일 명: {0} | 아이디: {1}"
                                , Path.GetFileNameWithoutExtension(str).Replace("_ko", "")
                                , key));

                        write.Write(dic[key] + "\n");

                    }
                    else
                    {
                        // Keys absent from the translation keep the original line.
                        write.Write(item + "\n");
                    }
                }
                write.Close();
            }
        }

        /// <summary>
        /// Error.txt is opened in append mode for each message, so entries accumulate across calls
        /// and runs.
        /// </summary>
        private static void DebugLog(string str)
        {
            StreamWriter swDebug = new StreamWriter(@"Error.txt", true); //에러체크용 파일
            Console.WriteLine(str);
            swDebug.WriteLine(str);
            swDebug.Close();
        }

        /// <summary>
        /// Writes one key=value line per yml entry; the first line that cannot be split ends the
        /// whole run.
        /// </summary>
        private static void Yml2Properties(string[] args)
        {
            foreach (string str in args)
            {
                StreamReader srRead = new StreamReader(str, Encoding.UTF8);

                // Output goes to the working directory under the input's base name, replacing any
                // earlier file.
                StreamWriter write = new StreamWriter(Path.GetFileNameWithoutExtension(str) + ".properties", false);
                foreach (var item in srRead.ReadToEnd().Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    string line = "";
                    MatchCollection quotes = Regex.Matches(item, "\\\"");
                    // Lines with more than two quotes are echoed for inspection but still
                    // converted.
                    if (quotes.Count > 2)
                    {
                        Console.WriteLine(Path.GetFileName(str));
                        Console.WriteLine(item);
                    }
                    // Only lines containing '#' pass through this character loop, so
                    // bracket-to-brace conversion happens only on them.
                    if (item.Contains("#"))
                    {
                        short cnt = 0;
                        for (int i = 0; i < item.Length; i++)
                        {
                            // Copying stops right after the last quote, dropping a trailing
                            // comment; a '#' before the first quote ends the line early, and with
                            // no quotes the loop copies nothing, so the line is skipped as blank.
                            if (cnt < quotes.Count)
                            {
                                char chr = item[i];
                                if (chr == '"') //처음나오는 토큰은 큰따옴표로 치환하고 세기 시작
                                {
                                    line += chr.ToString();
                                    cnt++;
                                }
                                else if (cnt == 0 && chr == '#')
                                    break;
                                else if (chr == '[')
                                {
                                    line += "{";
                                }
                                else if (chr == ']')
                                {
                                    line += "}";
                                }
                                else
                                {
                                    line += chr.ToString();
                                }
                            }
                            else
                                break;
                        }
                    }
                    else
                    {
                        line = item;
                    }
                    if ((line != "l_english:")
                        && (line != "l_english_tag:")
                        && (line.Replace(" ", "") != ""))
                    {
                        int trans = line.IndexOf('"');

                        try
                        {
                            // Example: ' KEY:0 "Hello {x}"' has trans 7 and length 18; the key
                            // part becomes 'KEY:0' and Substring(8, 9) gives 'Hello {x}', dropping
                            // the final char taken as the closing quote.
                            string[] lines = { line.Substring(0, trans).Replace(" ", ""), line.Substring(trans + 1, line.Length - (trans + 2)) };
                            if (lines.Length != 2)
                            {
                                throw new Exception(line);
                            }

                            // ':' in keys becomes '코', which Properties2Yml maps back.
                            lines[0] = lines[0].Replace(':', '코');

                            write.WriteLine(lines[0] + "=" + lines[1]);
                        }
                        catch  //빈 칸이 들어가 있을 수 있다.
                        {
                            // Closing flushes the lines written so far; Main does not catch the
                            // rethrown exception, so the remaining files are not processed.
                            write.Close();
                            throw new Exception(line);
                        }

                    }
                }
                srRead.Close();
                write.Close();
            }
        }
    }
}
