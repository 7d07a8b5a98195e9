namespace Constants
{
    public static class AddinConstants
    {
        /// <summary>
        /// Receiver of classified-file messages; read from AddinData.xml.
        /// </summary>
        public static string IPCReceiverName;

        /// <summary>
        /// Open XML formats go to the OpenXml classifier, every other one to the DSO classifier.
        /// </summary>
        public enum FileType
        {
            DOCX = 0,
            XLSX = 1,
            PPTX = 2,
            DOC = 3,
            WORD = DOCX,
            EXCEL = XLSX,
            PPT = PPTX,
            MSOFFICE = DOC,
            InADocxFormat = DOCX,
            InAXlsxFormat = XLSX,
            InAPptxFormat = PPTX,
            NonOpenXml_BinaryFormat = DOC
        }

        /// <summary>
        /// Response values of the classifier libraries: 0 success, 1 failure, 2 access denied.
        /// </summary>
        public static class FileClassifierResponse
        {
            public const long FAILED = 1;
        }
    }
}
