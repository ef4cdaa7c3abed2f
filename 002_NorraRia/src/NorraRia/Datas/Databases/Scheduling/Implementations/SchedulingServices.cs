/*
 * Exposes the injected schedule level repository through a single property of the
 * ISchedulingServices aggregate.
 */
using NorraRia.Datas.Databases.Scheduling.Interfaces;

namespace NorraRia.Datas.Databases.Scheduling.Implementations;

public class SchedulingServices : ISchedulingServices
{
    public IScheduleLevelRepository ScheduleLevels { get; }

    public SchedulingServices(IScheduleLevelRepository scheduleLevelRepository)
    {
        ScheduleLevels = scheduleLevelRepository;
    }
}
