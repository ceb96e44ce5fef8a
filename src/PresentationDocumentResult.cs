using System.Collections.Generic;

namespace ImageCompressorUI
{
    internal sealed class PresentationDocumentResult
    {
        public string OutputPath { get; set; }
        public long InputBytes { get; set; }
        public long OutputBytes { get; set; }
        public List<string> Warnings { get; } = new List<string>();
        public int PreservedImages { get; set; }
        public int ReencodedImages { get; set; }

        /// <summary>
        /// The status line after a run, for example "演示文稿完成：重新编码 2 张，保留 1 张；2.0 MB → 1.1 MB".
        /// </summary>
        public string Summary
        {
            get
            {
                return "演示文稿完成：重新编码 " + ReencodedImages + " 张，保留 " + PreservedImages + " 张；"
                    + MainForm.FormatSize(InputBytes) + " → " + MainForm.FormatSize(OutputBytes);
            }
        }
    }
}
