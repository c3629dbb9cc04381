/*
 * Defines one void operation that evaluates recommendations for a device collection under one
 * shared context.
 */
using System.Collections.Generic;
using RecoilOptimizer.Models;

namespace RecoilOptimizer.Services.Abstract;

public interface IDriverRecommendationEngine
{
    void EvaluateRecommendations(IEnumerable<DriverDeviceItem> devices, DriverEvaluationContext context);
}
