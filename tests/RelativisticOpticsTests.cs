using KSARS.Visuals;
using Xunit;

namespace KSARS.Tests;

public class RelativisticOpticsTests
{
}
