/*
 * Plain property bags with no behaviour. DownloadInformation carries file sizes and download
 * speed, and InformationResult wraps one of these together with description, error, UI, message
 * and CDN error strings.
 */
namespace Chaos.GameLauncherService
{
    public class DownloadInformation
    {
        public long CurrentTheoreticalFileSize  { get; set; }
        public long TheoreticalFileSize         { get; set; }
        public long DownloadSpeed   { get; set; }

        public long IsPatchDeal     { get; set; }
    }

    public class InformationResult
    {
        public DownloadInformation Result               { get; set; }
        public string DescriptionKey                    { get; set; }
        public string ErrorKey                          { get; set; }
        public string UIKey                             { get; set; }
        public string Message                           { get; set; }
        public string CdnResourceError                  { get; set; }
    }
}
