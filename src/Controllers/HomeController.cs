/*
 * Serves the home and about pages, plus JSON and download endpoints for reading the log, getting
 * and setting the minimum log level, and building a ZIP support package. The ZIP holds the
 * exported configuration and the log files. ILogService arrives through the constructor, while the
 * export service is a public property that Unity fills through [Dependency] after construction.
 * Index and About only fill the ViewBag through CustomAuthorize.SetViewBag and carry no
 * [CustomAuthorize] attribute, unlike the other actions.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Web;
using System.Web.Mvc;
using synchronizer.Models;
using synchronizer.Security;
using synchronizer.Services;
using Unity;

namespace synchronizer.Controllers
{
    public class HomeController : Controller
    {
        private readonly ILogService logService;

        [Dependency]
        public IConfigurationExportService ConfigurationExportService { get; set; }

        public HomeController(ILogService logService)
        {
            this.logService = logService;
        }

        public ActionResult Index()
        {
            CustomAuthorize.SetViewBag(ViewBag, HttpContext);

            return View();
        }

        public ActionResult About()
        {
            CustomAuthorize.SetViewBag(ViewBag, HttpContext);

            return View();
        }

        [CustomAuthorize]
        public JsonResult Log()
        {
            // Besides the log text, the response carries the physical server path of
            // ~/App_Data/log, resolved with MapPath.
            return Json(new { log = this.logService.GetLog(), logPath = HttpContext.Server.MapPath("~/App_Data/log") }, JsonRequestBehavior.AllowGet);
        }

        [CustomAuthorize]
        public ActionResult ExportSupportPackage()
        {
            // The stream is not disposed here, because the FileStreamResult returned at the end
            // takes it over and writes it to the response.
            var stream = new MemoryStream();

            // Formatting the UTC time with the invariant culture keeps the name free of
            // locale-specific digits and separators. Every archive entry sits in a folder with
            // this prefix.
            var fileNamePrefix = $"support-files-{DateTime.UtcNow.ToString("yyyy-MM-dd-HHmmss", CultureInfo.InvariantCulture)}";

            // leaveOpen is true, so disposing the archive writes the central directory but leaves
            // the MemoryStream readable for the download.
            using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, true))
            {
                using (var jsonStream = zip.CreateEntry($"{fileNamePrefix}/configuration.json", CompressionLevel.Fastest).Open())
                {
                    ConfigurationExportService.ExportConfiguration().CopyTo(jsonStream);
                }
                
                // The pattern "*.log*" also matches names that continue after ".log", such as
                // "app.log.1".
                foreach (var logFilePath in Directory.GetFiles(HttpContext.Server.MapPath("~/App_Data/log/"), "*.log*"))
                {
                    var logFile = new FileInfo(logFilePath);
                    // Overwrite must be true because GetTempFileName has already created an empty
                    // file at that path. Without it, CopyTo would throw.
                    var copyLogFile = logFile.CopyTo(Path.GetTempFileName(), true);
                    zip.CreateEntryFromFile(copyLogFile.FullName, $"{fileNamePrefix}/{logFile.Name}", CompressionLevel.Fastest);
                    copyLogFile.Delete();
                }
            }

            // The stream must be rewound after writing, or the response would start reading at its
            // end and send nothing.
            stream.Position = 0;
            var fileName = $"{fileNamePrefix}.zip";

            return File(stream, "application/zip", fileName);
        }

        [CustomAuthorize]
        public JsonResult SetLogLevel()
        {
            try
            {
                // Any exception from SetMinLogLevel is turned into success false with the
                // exception message, not an error page.
                logService.SetMinLogLevel(Request.Form["level"]);
                return Json(new { success = true }, JsonRequestBehavior.AllowGet);
            }
            catch (Exception e)
            {
                return Json(new { success = false, message = e.Message }, JsonRequestBehavior.AllowGet);
            }
        }

        [CustomAuthorize]
        public JsonResult GetLogLevel()
        {
            return Json(new { level = logService.GetMinLogLevel(), levels = logService.GetAllLogLevels() }, JsonRequestBehavior.AllowGet);
        }
    }
}
