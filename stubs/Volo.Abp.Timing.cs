// Stand-in for the package Volo.Abp.Timing, which no registry here serves: the clock's kind.
namespace Volo.Abp.Timing
{
    public class AbpClockOptions
    {
        public DateTimeKind Kind { get; set; }
    }
}
