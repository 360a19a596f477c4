// Llamadas públicas de Plataforma.Contracts y Plataforma.Updates que el launcher no hace: el evento de
// borrado de cuentas, las claves de revocación y las claves de una subida incremental.
using Plataforma.Contracts.Deletion;
using Plataforma.Contracts.Revocation;
using Plataforma.Updates;
using Plataforma.Updates.Chunking;

var fields = UserDeletionStream.Format(Guid.NewGuid(), DateTimeOffset.UtcNow);
Console.WriteLine($"{UserDeletionStream.DefaultName}: {string.Join(", ", fields)}");
bool parsed = UserDeletionStream.TryParse(fields, out Guid userId, out DateTimeOffset at);
Console.WriteLine($"TryParse = {parsed}: {userId} at {at:O}");

Console.WriteLine(RevocationKeys.Authorization("abc"));
Console.WriteLine(RevocationKeys.User("user-1"));
Console.WriteLine($"ParseRevokedAt(\"1700000000\") = {RevocationKeys.ParseRevokedAt("1700000000")}, ParseRevokedAt(\"x\") = {RevocationKeys.ParseRevokedAt("x")}");

string uploadId = Guid.NewGuid().ToString("N");
Console.WriteLine(BuildStorageKeys.UploadManifest("demo-game", uploadId));
Console.WriteLine(BuildStorageKeys.UploadSignature("demo-game", uploadId));
Console.WriteLine(BuildStorageKeys.UploadChunk("demo-game", uploadId, new string('a', ChunkId.Length)));
