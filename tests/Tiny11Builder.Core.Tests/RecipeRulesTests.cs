using Tiny11Builder.Core;

namespace Tiny11Builder.Core.Tests;

public class RecipeRulesTests
{
}
