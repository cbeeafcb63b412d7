		DELETE FROM [dbo].[WorkflowPreferredProcessor] WHERE [DirectoryEntryId] = @NewId;

		INSERT INTO [dbo].[WorkflowPreferredProcessor] ([DirectoryEntryId], [ProcessorName])
		SELECT @NewId, [Value] FROM @PreferredProcessors;
