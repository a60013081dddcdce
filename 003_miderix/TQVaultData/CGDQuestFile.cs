namespace TQVaultData
{
    // quests.gdd Grim Dawn: пока только тип поля (файл лишь копируется в бэкап)
    public class CGDQuestFile
    {
    }
}
