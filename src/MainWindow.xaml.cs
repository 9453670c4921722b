/*
 * Reads an .exo object file as Shift_JIS and pulls out each text object's start, layer and text.
 * It shows them in a grid that can be saved or copied as CSV. A file can come from the command
 * line, a drop, the open dialog or a reload, and every route calls LoadAndAnalyzeExo. That method
 * first scans the header for the frame rate, then reads the file again with a small state machine.
 * Results live in ExtractedDataList, the grid's items source, which is cleared, refilled and
 * sorted in place before the grid is refreshed.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;

namespace exo2csv
{
    /// <summary>
    /// MainWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Bound as the grid's ItemsSource in Window_Loaded. A plain List sends no change
        /// notifications, so each change must be followed by dataGridResult.Items.Refresh().
        /// </summary>
        List<ExtractedData> ExtractedDataList = new List<ExtractedData>();
        /// <summary>
        /// Set only after a file passes the existence check and is analysed. It is used by reloads
        /// and for the save dialog's default name and folder.
        /// </summary>
        string LastExoFilePath;

        public MainWindow()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            dataGridResult.ItemsSource = ExtractedDataList;

            var assembly = Assembly.GetEntryAssembly();
            Title = string.Format("exo2csv ver {0}.{1}", assembly.GetName().Version.Major, assembly.GetName().Version.Minor);

            // The copied notice starts hidden; the clipboard button shows it for about a second.
            textBlockCopied.Visibility = Visibility.Hidden;
            textBlockFileInfo.Text = "";

            // コマンドライン引数を処理する（最初の１つ以外は無視）
            if (null != App.CommandLineArgs && 1 <= App.CommandLineArgs.Length)
            {
                LoadAndAnalyzeExo(App.CommandLineArgs[0]);
            }
        }

        /// <summary>
        /// ウィンドウにドラッグイベントが通過した際の処理です。
        /// </summary>
        private void Window_PreviewDragOver(object sender, DragEventArgs e)
        {
            // Only file drops get a copy effect, so Window_PreviewDrop can expect FileDrop data.
            // Marking the event handled stops later handlers from changing the effect.
            if (e.Data.GetDataPresent(DataFormats.FileDrop, true))
            {
                e.Effects = DragDropEffects.Copy;
            }
            else
            {
                e.Effects = DragDropEffects.None;
            }

            e.Handled = true;
        }
        /// <summary>
        /// ドロップ時のイベント
        /// </summary>
        private void Window_PreviewDrop(object sender, DragEventArgs e)
        {
            // Drops without a file list are ignored, and only the first dropped file is loaded.
            if (!(e.Data.GetData(DataFormats.FileDrop) is string[] files)) return;

            LoadAndAnalyzeExo(files[0]);
        }

        private void buttonOpenExoFile_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog
            {
                DefaultExt = ".exo",
                Filter = "AviUtl拡張編集 ObjectFile|*.exo|全てのファイル (*.*)|*.*",
            };

            // ShowDialog returns bool?, so comparing with true treats both false and null as no
            // selection.
            if (true == dlg.ShowDialog())
            {
                LoadAndAnalyzeExo(dlg.FileName);
            }
        }

        private void LoadAndAnalyzeExo(string filePath)
        {
            // The file name is shown even if the file is missing, and AnalyzeFrameRate later
            // appends rate and scale to this text.
            textBlockFileInfo.Text = System.IO.Path.GetFileName(filePath);

            if (false == File.Exists(filePath))
            {
                MessageBox.Show("エラー： *.exo ファイルが存在しません。読み込み処理を中断します。filePath=" + filePath);
                // Returning before the list is cleared keeps the previous results and
                // LastExoFilePath, so a bad path leaves the grid as it was.
                return;
            }

            // 列の幅を初期化
            foreach (var column in dataGridResult.Columns)
            {
                // Stepping through three width modes makes each column measure again for the new
                // rows, instead of keeping widths sized for the previous file.
                column.Width = DataGridLength.SizeToCells;
                column.Width = DataGridLength.SizeToHeader;
                column.Width = DataGridLength.Auto;
            }

            // 前回の解析結果をクリア
            ExtractedDataList.Clear();

            // フレームレートを取得
            var hasFrameRate = AnalyzeFrameRate(filePath, out var rate, out var scale);

            // 解析して結果表示
            AnalyzeTextObject(filePath, hasFrameRate, rate, scale);

            // 開始フレームでソートしてから表示
            ExtractedDataList.Sort((a, b) =>
            {
                // Orders rows by start frame, then by layer. For example, (frame 10, layer 2), (5,
                // 3) and (10, 1) sort to (5, 3), (10, 1), (10, 2).
                return a.StartFrame - b.StartFrame != 0 ? a.StartFrame - b.StartFrame : a.Layer - b.Layer;
            });
            // Refresh is needed because the list raises no change events for the grid.
            dataGridResult.Items.Refresh();

            // 情報を保存
            LastExoFilePath = filePath;
            // The save and copy buttons become usable only from here, so their handlers can rely
            // on LastExoFilePath being set.
            buttonSaveToFile.IsEnabled = true;
            buttonCopyToClipboard.IsEnabled = true;

            // IsChecked is bool?, so this warns only when time display was chosen and no frame
            // rate was found. In that case AnalyzeTextObject has stored frame numbers in Start.
            if (false == checkBoxStartAsFrame.IsChecked && !hasFrameRate)
            {
                MessageBox.Show("警告：解析は完了しましたが、フレームレート情報を読み取れなかったため、開始位置を時間ではなくフレーム数で表示します。 *.exo ファイルが不完全ではないかご確認ください。");
            }
        }

        /// <summary>
        /// Reads from the top for rate= and scale= lines and returns true once both are known, with
        /// -1 marking a value not yet read. Reaching the first [n] section header first, or the end
        /// of the file, returns false. So the pair must appear before the first numbered section.
        /// </summary>
        private bool AnalyzeFrameRate(string filePath, out double rate, out double scale)
        {
            rate = -1;
            scale = -1;

            using (var sr = new StreamReader(filePath, Encoding.GetEncoding("Shift_JIS")))
            {
                while (sr.ReadLine() is string line)
                {
                    var containStr = "rate=";
                    if (line.StartsWith(containStr))
                    {
                        // Everything after the key is the value. double.Parse throws on a
                        // non-numeric value, and nothing here catches it.
                        var value = line.Substring(containStr.Length, line.Length - containStr.Length);
                        rate = double.Parse(value);
                        textBlockFileInfo.Text += ", rate=" + rate.ToString();
                    }

                    containStr = "scale=";
                    if (line.StartsWith(containStr))
                    {
                        var value = line.Substring(containStr.Length, line.Length - containStr.Length);
                        scale = double.Parse(value);
                        textBlockFileInfo.Text += ", scale=" + scale.ToString();
                    }

                    // Checking after every line stops the scan as soon as both values are known,
                    // without reading the object sections.
                    if (rate != -1 && scale != -1)
                    {
                        return true;
                    }

                    // FPS指定がない場合はAviUtlバージョンが古いか正しく読み込めていないので失敗とする
                    if (Regex.IsMatch(line, @"\[\d+\]"))
                    {
                        return false;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// A second pass turns each numbered section into at most one row. State 0 waits for a [n]
        /// header, and states 1 and 2 take start= and layer= in either order, each found key adding
        /// one. State 3 looks for the line starting with the keyword. [1.0] does not match \[\d+\],
        /// because the digits must be followed directly by ], so sub-sections stay inside their
        /// object.
        /// </summary>
        private void AnalyzeTextObject(string filePath, bool hasFrameRate, double rate, double scale)
        {
            using (var sr = new StreamReader(filePath, Encoding.GetEncoding("Shift_JIS")))
            {
                int analyzeState = 0;
                var extractedData = new ExtractedData();
                while (sr.ReadLine() is string line)
                {
                    switch (analyzeState)
                    {
                        // オブジェクトの先頭を探す
                        case 0:
                            if (Regex.IsMatch(line, @"\[\d+\]"))
                            {
                                // A fresh instance is needed because the list keeps a reference to
                                // each row already added.
                                extractedData = new ExtractedData();
                                analyzeState += 1;
                            }
                            break;
                        // "start="を探す（先に見つかった方）
                        // "layer="を探す（先に見つかった方）
                        case 1:
                        // One line can match at most one of the two keys, so each line advances
                        // the state by at most one.
                        case 2:
                            var containStr = "start=";
                            if (line.StartsWith(containStr))
                            {
                                var start = line.Substring(containStr.Length, line.Length - containStr.Length);
                                // int.Parse throws if the value after start= is not an integer.
                                extractedData.StartFrame = int.Parse(start);

                                if (true != checkBoxStartAsFrame.IsChecked && hasFrameRate)
                                {
                                    // With fps 30, frame 46 gives 45/30 = 1.5 seconds, so s = 1
                                    // and cs = 15 * 100 / 30 = 50, giving "#00:00:01.50". Frame 1
                                    // maps to 00:00:00.00 because one is subtracted first.
                                    var fps = rate / scale;
                                    // Each field is the whole number of units in the elapsed
                                    // seconds, wrapped with % 60.
                                    var h = (int)((extractedData.StartFrame - 1) / fps / 3600 % 60);
                                    var m = (int)((extractedData.StartFrame - 1) / fps / 60 % 60);
                                    var s = (int)((extractedData.StartFrame - 1) / fps % 60);
                                    // The frames left over within the second, scaled to hundredths
                                    // of a second.
                                    var cs = (int)((extractedData.StartFrame - 1) % fps * 100 / fps);
                                    extractedData.Start = "#" + string.Format("{0:D2}:{1:D2}:{2:D2}.{3:D2}", h, m, s, cs);
                                }
                                else
                                {
                                    // The frame number itself is used when frames are requested or
                                    // no frame rate was read.
                                    extractedData.Start = extractedData.StartFrame.ToString();
                                }

                                analyzeState += 1;
                            }

                            containStr = "layer=";
                            if (line.StartsWith(containStr))
                            {
                                var layer = line.Substring(containStr.Length, line.Length - containStr.Length);
                                extractedData.Layer = int.Parse(layer);

                                analyzeState += 1;
                            }
                            break;
                        // "text=から始まっているか"
                        case 3:
                            // The keyword comes from the text box on every line, so editing it and
                            // reloading changes which lines count as text.
                            var startStr = textBoxTextDataKeyword.Text; // "text=";

                            if (line.StartsWith(startStr))
                            {
                                // 特定の文字列から始まっている場合はデータ抽出
                                line = line.Substring(startStr.Length); // "text="を除去

                                // デコード処理（exo独自形式）
                                if (true == checkBoxEnableDecode.IsChecked)
                                {
                                    // The line becomes the decoded text, or the error message from
                                    // DecodeExoText when the value is not hex with a 0000.
                                    line = DecodeExoText(line);
                                }

                                // 除外ワードで始まるテキストならパスする処理
                                bool isMatch = false;
                                // Exclusion words are split on ';'. Empty entries are skipped
                                // because StartsWith("") is always true, so "a;;b" or a trailing
                                // ';' would otherwise exclude every text.
                                foreach (var word in textBoxTextDataNgWord.Text.Split(';'))
                                {
                                    if (word != "" && line.StartsWith(word))
                                    {
                                        isMatch = true;
                                        break;
                                    }
                                }

                                // An excluded text adds no row and leaves the state at 3. A later
                                // keyword line or the next header then decides what happens.
                                if (false == isMatch)
                                {
                                    // 取得したテキストから除外ワードで始まる行を除去
                                    extractedData.String = "";

                                    // Decoded text can hold real line breaks, and each resulting
                                    // line is checked against the per-line exclusion words.
                                    // Undecoded text is read as a single line.
                                    using (var sr2 = new StringReader(line))
                                    {
                                        string line2;
                                        while (null != (line2 = sr2.ReadLine()))
                                        {
                                            isMatch = false;
                                            foreach (var word in textBoxTextDataLineNgWord.Text.Split(';'))
                                            {
                                                if (word != "" && line2.StartsWith(word))
                                                {
                                                    isMatch = true;
                                                    break;
                                                }
                                            }

                                            if (false == isMatch)
                                            {
                                                // Kept lines are joined with the four-character
                                                // marker backslash r backslash n, not a real line
                                                // break, because the string is verbatim.
                                                extractedData.String += line2 + @"\r\n";
                                            }
                                        }
                                    }

                                    // 末尾の改行コードだけ除去
                                    var returnCode = @"\r\n";
                                    // Only the last marker is removed, so "A\r\nB\r\n" becomes
                                    // "A\r\nB".
                                    if (extractedData.String.EndsWith(returnCode))
                                    {
                                        extractedData.String = extractedData.String.Remove(extractedData.String.Length - returnCode.Length, returnCode.Length);
                                    }

                                    // 実際の改行に変換
                                    if (false == checkBoxEnableReturn.IsChecked)
                                    {
                                        // When the box is unchecked, markers become
                                        // Environment.NewLine; when checked, the literal markers
                                        // stay in the text.
                                        extractedData.String = extractedData.String.Replace(@"\r\n", Environment.NewLine);
                                    }

                                    // リストに追加
                                    ExtractedDataList.Add(extractedData);

                                    // The section is done, so the next [n] header starts the next
                                    // object.
                                    analyzeState = 0;
                                }
                            }

                            // A section with no usable text line ends at the next header, which
                            // starts that object at state 1 instead of losing it.
                            if (Regex.IsMatch(line, @"\[\d+\]"))
                            {
                                extractedData = new ExtractedData();
                                analyzeState = 1;
                            }
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// exoファイルに格納される文字列は不思議な方法で記録されています。変換します。
        /// </summary>
        private string DecodeExoText(string text)
        {
            // 16進数のみで構成され、NULL文字を含んでいれば、解析の必要なテキスト（デコード対象）と判断する。
            if (
                (
                    text.All(c => Uri.IsHexDigit(c))
                    // NULL文字の検査
                    && text.Contains("0000")
                )
                == false)
            return "エラー：テキストデータのデコードに失敗。「テキストデータをデコード」のチェックを外してください。";

            // NULL文字で区切られている箇所があれば末尾を切り捨てる（メモリ上の未処理の値を含んでしまう可能性があるため）
            string hexStr = text;
            // Each 4-digit unit is one UTF-16 code unit, and the text is cut at the first unit
            // equal to 0000. For example, "410042000000ABCD" keeps "41004200".
            for (int i = 0; i < text.Length; i += 4)
            {
                var partialText = text.Substring(i, 4);
                if (partialText == "0000")
                {
                    hexStr = text.Substring(0, i); // テキストデータ部分だけを抽出
                    break;
                }
            }

            // 文字列をbyte型の配列に変換する（2桁ずつ読んで16進数扱いでバイトを生成する）
            var byteList = new List<byte>();
            // Hex pairs become bytes, and any odd final digit is dropped by the integer division.
            // Encoding.Unicode then reads the bytes as little-endian UTF-16, so 41 00 42 00
            // becomes "AB".
            for (int i = 0; i < hexStr.Length / 2; i++)
            {
                var partialHexStr = hexStr.Substring(i * 2, 2); // 16進数の2つ組を取り出す
                byteList.Add(Convert.ToByte(partialHexStr, 16));
            }

            // 文字コードの指定に注意
            return Encoding.Unicode.GetString(byteList.ToArray());
        }

        /// <summary>
        /// Re-running the analysis makes an option change take effect at once on the loaded file.
        /// </summary>
        private void checkBoxCommon_Checked(object sender, RoutedEventArgs e)
        {
            ReloadExo();
        }

        private void buttonReloadExoFile_Click(object sender, RoutedEventArgs e)
        {
            ReloadExo();
        }

        private void textBoxCommon_KeyDown(object sender, KeyEventArgs e)
        {
            // Pressing Enter in a keyword box applies the new words by reloading.
            if (e.Key == Key.Return)
                ReloadExo();
        }

        private void ReloadExo()
        {
            // Nothing happens until a file has been loaded once.
            if (LastExoFilePath != null)
            {
                LoadAndAnalyzeExo(LastExoFilePath);
            }
        }

        private void buttonSaveToFile_Click(object sender, RoutedEventArgs e)
        {
            // Defaults to the .exo file's folder and name with a .csv extension. LastExoFilePath
            // is set, since this button is enabled only after a load.
            var dlg = new SaveFileDialog
            {
                FileName = Path.GetFileNameWithoutExtension(LastExoFilePath) + ".csv",
                DefaultExt = ".csv",
                Filter = "CSV ファイル|*.csv|全てのファイル (*.*)|*.*",
                InitialDirectory = Path.GetDirectoryName(LastExoFilePath),
            };

            if (dlg.ShowDialog() == true)
            {
                SaveResult(dlg.FileName);
            }
        }

        private void SaveResult(string filePath)
        {
            var folderPath = Path.GetDirectoryName(filePath);
            // GetDirectoryName returns "" for a bare file name, and the folder check is skipped
            // then.
            if (folderPath != "" && false == Directory.Exists(folderPath))
            {
                MessageBox.Show("エラー：保存先フォルダが存在しません。保存処理を中断します。filePath=" + filePath);
                return;
            }

            var encoding = Encoding.UTF8;
            // Index 1 selects Shift-JIS. Any other index, including -1 for no selection, keeps
            // UTF-8, which File.WriteAllText writes with a byte order mark.
            if (comboBoxEncode.SelectedIndex == 1)
            {
                encoding = Encoding.GetEncoding("shift-jis");
            }

            try
            {
                File.WriteAllText(filePath, GenerateCsv(), encoding);
            }
            catch (UnauthorizedAccessException ex)
            {
                MessageBox.Show("エラー：ファイルへの保存に失敗しました。保存先ファイルが読み取り専用になっていないかご確認ください。message=" + ex.Message);
            }
            catch (System.Security.SecurityException ex)
            {
                MessageBox.Show("エラー：ファイルへの保存に失敗しました。アクセス許可がありません。message=" + ex.Message);
            }
            catch (IOException ex)
            {
                MessageBox.Show("エラー：ファイルへの保存に失敗しました。他のソフトで保存先ファイルを開いていないかご確認ください。message=" + ex.Message);
            }
            catch (Exception ex)
            {
                // The last catch takes any other failure and shows the full exception text.
                MessageBox.Show("エラー：ファイルへの保存に失敗しました。message=" + ex.ToString());
            }
        }

        private void buttonCopyToClipboard_Click(object sender, RoutedEventArgs e)
        {
            Clipboard.SetText(GenerateCsv());

            textBlockCopied.Visibility = Visibility.Visible;

            // The delay runs on a pool thread so the UI stays responsive, and the discard means
            // nothing waits for the task.
            _ = Task.Run(() =>
              {
                  Task.Delay(1000).Wait();
                  this.Dispatcher.Invoke(() => // 直接 -> はエラー（System.InvalidOperationException: このオブジェクトは、別のスレッドに所有されているので、呼び出しスレッドからアクセスできません。）
                  {
                      textBlockCopied.Visibility = Visibility.Hidden;
                  });
              });
        }

        private string GenerateCsv()
        {
            var result = new StringBuilder();

            // The StringWriter writes straight into the StringBuilder, ending each row with
            // Environment.NewLine.
            using (var sw = new StringWriter(result))
            {
                // ヘッダ行
                sw.WriteLine("開始位置,レイヤ,抽出テキスト");

                // 抽出データ
                foreach (var item in ExtractedDataList)
                {
                    // Quotes are doubled and the field is wrapped in quotes, so He said "hi"
                    // becomes "He said ""hi""". This keeps commas and line breaks inside one
                    // field.
                    var textField = item.String.Replace("\"", "\"\""); // CSV形式上のエスケープ処理
                    textField = "\"" + textField + "\""; // CSV形式上のエスケープ処理

                    // Start and Layer are written unquoted.
                    sw.WriteLine("{0},{1},{2}", item.Start, item.Layer, textField);
                }
            }

            return result.ToString();
        }
    }
}
