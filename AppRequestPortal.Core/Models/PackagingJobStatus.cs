/*
 * Seven packaging job stages, from Pending at zero through Failed at six.
 */
namespace AppRequestPortal.Core.Models;

public enum PackagingJobStatus
{
    Pending = 0,
    Downloading = 1,
    Packaging = 2,
    Uploading = 3,
    Creating = 4,
    Completed = 5,
    Failed = 6
}
