/*
 * Immutable record bundling one uploaded file's stream, length, name and kind with a post id and
 * title.
 */
using Lada.Framework.Data.Enums;

namespace Soldevel.BackEnd.Infrastructures.Services.InternalNews;

public sealed record InternalNewsFileUpload(
    Stream Content,
    long Length,
    string FileName,
    InternalNewsFileKind Kind,
    int PostId,
    string Title);
