/*
 * Accepts a multipart scan upload of up to 2 GiB: a dataDescription field holding ScanSubmitDto
 * JSON, plus the scanned files. Each file is copied to a temp file with a random name that keeps
 * the original extension, and is recorded as a file URL. The finished description is passed to the
 * service, and any failure is logged and answered with 400.
 */
using System.Net.Mime;
using Core.Controllers.DTOs;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;

namespace Core.Controllers.Device;

[Route("api/v2/[controller]")]
public class ScanController : ControllerBase
{
    private const string DataDescription = "dataDescription";

    private readonly FennoNoService _fennoNoService;
    private readonly ILogger<ScanController> _logger;

    public ScanController(FennoNoService fennoNoService, ILogger<ScanController> logger)
    {
        _fennoNoService = fennoNoService;
        _logger = logger;
    }

    [RequestSizeLimit(2147483648)]
    [RequestFormLimits(MultipartBodyLengthLimit = 2147483648)]
    [HttpPost("{scanProfileId}/submit")]
    public async Task<IActionResult> SubmitScanAsync([FromRoute] string scanProfileId, [FromForm] IFormCollection formData)
    {
        try
        {
            string dataDescription = formData[DataDescription];

            var scanSubmitDto = JsonConvert.DeserializeObject<ScanSubmitDto>(dataDescription);
            // Any files listed in the JSON are discarded; only the uploaded parts are kept.
            scanSubmitDto.Files = new List<ScanFileDto>();
        
            foreach (var file in formData.Files)
            {
                var disposition = new ContentDisposition(file.ContentDisposition);
                string filename = disposition.FileName;
                string extension = Path.GetExtension(filename);
                // Example: an upload named scan.pdf is saved as a random name such as abc123xy.pdf
                // in the temp folder.
                string filePath = Path.ChangeExtension(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()), extension);
            
                // The temp file is closed at the end of each loop iteration, after the copy
                // completes.
                await using var scanFile = System.IO.File.Create(filePath);
                await file.CopyToAsync(scanFile);

                scanSubmitDto.Files.Add(new ScanFileDto
                {
                    Filename = filename,
                    Fullpath = "file:///" + filePath.Replace('\\', '/')
                });
            }
        
            await _fennoNoService.SubmitScanAsync(scanProfileId, scanSubmitDto);
            return Ok();
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Scan {} submit has failed", scanProfileId);
            return BadRequest();
        }
    }
}
