namespace Plataforma.Contracts.Launcher;




/// <summary>
/// Resultado de leitura de um frame IPC. Quando <see cref="Status"/> é
/// <see cref="IpcReadStatus.Message"/>, <see cref="Body"/> contém os bytes do corpo
/// (tipicamente JSON UTF-8; desserialização fica a cargo do consumidor com
/// opções apropriadas). Caso contrário, <see cref="Body"/> vem vazio.
/// </summary>
public readonly record struct IpcReadResult(IpcReadStatus Status, byte[]? Body);
