/*
 * Parses the JSON once into SvmData, which is never null, then hands it to a new SvmDataConverter
 * on each GetIntuneJson call with the given file and extension.
 */
namespace IntunePlugin.Converter
{
    using Lob.Win32;

    public class IntuneJsonBuilder
    {
        public SvmData _svmData;
        public IntuneJsonBuilder(string svmJson)
        {
            _svmData = JsonHelper.GetSvmData(svmJson);
        }

        public IntuneWin32MobileApp GetIntuneJson(string sourceFile, string extension)
        {
            return new SvmDataConverter().GetIntunePublishData(_svmData, sourceFile, extension);
        }
    }
}
