/*
 * Checks that cycle detection and topological ordering of calculated fields match references
 * written as [x] or ${x} regardless of case and spaces.
 */
using MeasureApi.Models;
using MeasureApi.Services.Processing;

namespace MeasureApi.Tests.Processing;

public class CircularDependencyDetectorTests
{
    private static CubeFieldDto Calc(string name, string formula) => new() { Id = name, Name = name, IsSelected = true, Formula = formula };

    [Fact]
    public void CycleMembersAreDetected_AndTheRestSortedAfterTheirDependencies()
    {
        var fields = new List<CubeFieldDto>
        {
            Calc("Total Final", "${Sub Total} + [Taxa]"),
            Calc("Taxa", "[sub_total] * 0.1"),
            Calc("Sub Total", "[preco] * [quantidade]"),
            Calc("A", "[B] + 1"),
            Calc("B", "${a} + 1"),
            Calc("Self", "[self] + 1"),
            Calc("Usa A", "[A] * 2"),
        };

        var circular = CircularDependencyDetector.DetectCircularDependencies(fields);
        var sorted = CircularDependencyDetector.TopologicalSort(fields, circular);

        // Members of the cycle come back as normalised names: A and B refer to each other, and
        // Self refers to itself. Usa A depends on A but is not reported as part of the cycle.
        Assert.Equal(new[] { "a", "b", "self" }, circular.Order());
        // Cycle members are left out, and each remaining field follows what it reads: Sub Total,
        // then Taxa through sub_total, then Total Final.
        Assert.Equal(new[] { "Sub Total", "Taxa", "Total Final", "Usa A" }, sorted.Select(f => f.Name));
    }
}
