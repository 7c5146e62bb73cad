/*
 * Declares the static class SubmissionCropWindows in the spelling namespace; it holds no members.
 */
using System.Collections.Concurrent;
using AlmeBex.Core.CloudBackend.Data;
using AlmeBex.Core.CloudBackend.Data.Repositories;
using AlmeBex.Core.CloudBackend.Models;

namespace AlmeBex.Core.CloudBackend.Spelling;

public static class SubmissionCropWindows
{
}
