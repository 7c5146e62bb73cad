using AlmeBex.Core.Games;
using AlmeBex.Core.Models;

namespace AlmeBex.Core.Services;

public static class WholeBookSlicePlanner
{
}
