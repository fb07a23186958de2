/*
 * Tests domain pieces directly, without the service. They cover how PermissionInterprator expands
 * the "owner" marker, how ZipArchiveService unpacks a package, how WorkflowState limits its
 * states, and that PdsActivityAction's Revoke passes over an entity it never stored. Zip builds a
 * one-entry archive in memory for the extraction test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Threading.Tasks;
using Dalsalix.Zalvalor.Workflow.Domain;
using Dalsalix.Zalvalor.Workflow.Infrastructure;
using Xunit;

namespace Dalsalix.Zalvalor.Workflow.Tests
{
    public class DomainRulesTests
    {
        /// <summary>
        /// The caller whose roles and id stand in for "owner". "anonymous" is among its roles but
        /// must not come out of InterprateRoles.
        /// </summary>
        private static readonly WorkflowSecurityContext Caller = new WorkflowSecurityContext { UserId = "u-1", Roles = new[] { "clerk", "anonymous" } };

        [Fact]
        public void OwnerMarkerBecomesTheCallersRolesAndUserId()
        {
            var interprator = new PermissionInterprator(Caller);
            var permission = new WorkflowInstancePermission { RoleExecutors = new[] { "owner", "admin" }, UserExecutors = new[] { "owner", "u-2" } };

            // The named entries come first, then the caller's values. {owner, admin} gives {admin,
            // clerk}, and {owner, u-2} gives {u-2, u-1}. A null or empty permission gives empty
            // results.
            Assert.Equal(new[] { "admin", "clerk" }, interprator.InterprateRoles(permission));
            Assert.Equal(new[] { "u-2", "u-1" }, interprator.InterprateUserIds(permission));
            Assert.Empty(interprator.InterprateRoles(null));
            Assert.Empty(interprator.InterprateUserIds(new WorkflowInstancePermission()));
        }

        [Fact]
        public void ExtractionDropsTheTopFolderAndLeavesNothingOfAnEarlierPackage()
        {
            var target = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            ZipArchiveService.ExtractZipArchiveStreamTo(Zip("pkg/old.dll"), target);
            // The second extraction into the same folder must remove old.dll left by the first.
            // The top folder "pkg" is dropped from every path.
            ZipArchiveService.ExtractZipArchiveStreamTo(Zip("pkg/bin/new.dll"), target);

            Assert.True(File.Exists(Path.Combine(target, "bin", "new.dll")));
            Assert.False(File.Exists(Path.Combine(target, "old.dll")));
            // An entry whose path climbs out of the target is refused with InvalidDataException.
            Assert.Throws<InvalidDataException>(() => ZipArchiveService.ExtractZipArchiveStreamTo(Zip("pkg/../../escape.dll"), target));
            Directory.Delete(target, true);
        }

        [Fact]
        public void StateOutsideTheAllowedSetIsRefused()
        {
            var state = new WorkflowState(new[] { StateBase.Success }, Constants.Start);

            Assert.Throws<NotSupportedException>(() => state.SetWorkflowState(StateBase.Failed));
            // Lower-case "success" matches the allowed SUCCESS state and is kept upper-cased.
            state.SetWorkflowState(new StateBase("success"));
            Assert.Equal("SUCCESS", state.State.Value);
        }

        [Fact]
        public async Task RevokeLeavesAnEntityThatWasNeverStored()
        {
            var context = new WorkflowExecutionContext();
            context.SetEntities(new[] { new Entity { EntityName = "Order", JsonString = "{\"Amount\":10}" } });
            context.SetDataContext(new List<KeyValuePair<string, object>>());

            // The data context is empty, so nothing records a stored copy of the entity, and
            // Revoke still reports success.
            Assert.True(await new PdsActivityAction().Revoke(context));
        }

        private static Stream Zip(string entryName)
        {
            var stream = new MemoryStream();
            // leaveOpen true keeps the MemoryStream usable after the archive is disposed.
            // Disposing the archive finishes writing it, and the stream is then rewound so a
            // reader starts at the beginning.
            using (var archive = new ZipArchive(stream, ZipArchiveMode.Create, true))
            {
                using var writer = new StreamWriter(archive.CreateEntry(entryName).Open());
                writer.Write("content");
            }
            stream.Position = 0;
            return stream;
        }
    }
}
