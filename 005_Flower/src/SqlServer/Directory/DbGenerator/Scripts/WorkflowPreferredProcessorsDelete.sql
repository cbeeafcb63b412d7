DELETE FROM [dbo].[WorkflowPreferredProcessor] WHERE [DirectoryEntryId] = @EntryId;
