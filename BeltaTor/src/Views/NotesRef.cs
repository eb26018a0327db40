namespace BeltaTor.Views; public sealed record NotesRef(string Title, string Path, string Entity);
