using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using AlmeBex.Core.CloudBackend.Composition;
using AlmeBex.Core.CloudBackend.Data.Blob;
using AlmeBex.Core.CloudBackend.Models;
using AlmeBex.Core.Composition;

namespace AlmeBex.ViewModels;

public partial class CompositionWriteViewModel
{
}
