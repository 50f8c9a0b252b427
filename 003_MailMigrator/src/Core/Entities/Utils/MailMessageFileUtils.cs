/*
 * File names made from message UIDs: characters a Windows file name can't hold become '_'.
 */
namespace MailMigrator.Core.Entities.Utils
{
    public static class MailMessageFileUtils
    {
        public static string GetValidFileNameUID(MailMessage message)
        {
            char[] name = message.UID.ToCharArray();
            for (int i = 0; i < name.Length; i++)
            {
                if (name[i] < ' ' || "\\/:*?\"<>|".IndexOf(name[i]) >= 0)
                {
                    name[i] = '_';
                }
            }
            return new string(name);
        }
    }
}
