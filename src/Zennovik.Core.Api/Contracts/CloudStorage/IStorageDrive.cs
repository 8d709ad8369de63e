/*
 * Contract for cloud drive operations on files addressed by id, including giving a user a role on
 * one file.
 */
namespace Zennovik.Core.Api.Services.CloudStorage;
public interface IStorageDrive
{
    void UploadFile(string filePath, string fileName);
    void DeleteFile(string fileId);
    void ModifyFile(string fileId, string newFileName);
    void ListFiles();
    void ManageAccessControl(string fileId, string userEmail, string role);
}
