namespace IntunePlugin
{
    /// <summary>
    /// LogConstants class to define all messages
    /// </summary>
    public static class LogConstants
    {
        /// <summary>
        /// Create new application in Intune
        /// </summary>
        public const string CreateNewApp = "Creating application in Intune.";

        /// <summary>
        /// Create new content version
        /// </summary>
        public const string CreateNewContentVer = "Creating content version.";
        
        /// <summary>
        /// File Publish
        /// </summary>
        public const string PrepareFilePublish = "Preparing the file to be published.";
        
        /// <summary>
        /// Create file entry
        /// </summary>
        public const string CreateNewFileEntry = "Creating file entry.";
        
        /// <summary>
        /// File entry created successfully
        /// </summary>
        public const string WaitForFileEntry = "Waiting for file entry to be created.";
        
        /// <summary>
        /// File upload to azure
        /// </summary>
        public const string UploadFileAzure = "Uploading file to azure storage.";
        
        /// <summary>
        /// Message shown when file uploaded successfully
        /// </summary>
        public const string FileUploadedPath = "File successfully uploaded at {0}.";
        
        /// <summary>
        /// Commit file into Azure
        /// </summary>
        public const string CommitFileAzure = "Committing the file into Azure storage.";

        /// <summary>
        /// Waiting for service to process the request
        /// </summary>
        public const string WaitCommitFileAzure = "Waiting for the service to process the commit file request.";
        
        /// <summary>
        /// Update app with content version
        /// </summary>
        public const string UpdateContentVersion = "Updating the published app with content version.";
        
        /// <summary>
        /// Clean up temporary resources
        /// </summary>
        public const string PostPublishCleanup = "Cleaning up temporary resources.";

        /// <summary>
        /// Message show when publish completed
        /// </summary>
        public const string PublishCompleted = "Publish completed.";
        
        /// <summary>
        /// Message if app already exists
        /// </summary>
        public const string UpdatingApp = "Application already exists. Updating the application details.";
        
        /// <summary>
        /// Message show when roll back occurs
        /// </summary>
        public const string RollbackApplication = "Rolling back the created application.";
        
        /// <summary>
        /// Message to publish status of app
        /// </summary>
        public const string PublishStatMessage = "Published {0} of {1} deployment types successfully.";

        /// <summary>
        /// Message to skip publish for unsupported package
        /// </summary>
        public const string SkipPublish = "Skipping publish for unsupported package: {0}.";
        
        /// <summary>
        /// the type not supported message
        /// </summary>
        public const string TypeNotSupported = "Type {0} not supported.";

        /// <summary>
        /// Publish application to Intune
        /// </summary>
        public const string PublishingAppToIntune = "Publishing application(s) to Intune.";

        /// <summary>
        /// Publishing application message
        /// </summary>
        public const string PublishingApplication = "\tPublishing {0} application to Intune.";

        /// <summary>
        /// Adding Categories message
        /// </summary>
        public const string AddCategory = "Adding application categories to {0}";

        /// <summary>
        /// Updating Categories message
        /// </summary>
        public const string UpdateCategory = "Updating application categories.";

        /// <summary>
        /// Message to delete exising file
        /// </summary>
        public const string DeletingExistingFile = "{0} File already exists. Deleting file";
    }
}
