/*
 * How the file list is displayed: as a details list or as thumbnails.
 */
namespace DalmeTia.App.Enums;

public enum FileViewMode
{
    Details,
    Thumbnails
}
