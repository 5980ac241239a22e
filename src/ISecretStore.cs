/*
 * Stores byte blobs by name; WorkspaceStore treats a null Read as nothing stored.
 */
namespace MeetingCopilot.Core;

public interface ISecretStore {
  byte[]? Read(string name);
  void Write(string name, byte[] data);
  void Delete(string name);
}
