		INSERT INTO [dbo].[WorkflowPreferredProcessor] ([DirectoryEntryId], [ProcessorName])
		SELECT @NewId, [Value] FROM @PreferredProcessors;
