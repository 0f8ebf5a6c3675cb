/* Stand-in for Windows CE's CoreDll.dll, the device's system library, which is not rebuilt here.
 * Built as libCoreDll.so, it takes the three calls that PDAOnGuard makes and prints each one,
 * so a run shows what the device would be told. */
#include <stdio.h>
#include <stdint.h>

static int last_handle;

void SystemIdleTimerReset(void)
{
	printf("CoreDll: SystemIdleTimerReset()\n");
	fflush(stdout);
}

intptr_t SetPowerRequirement(const char *device, int state, int deviceFlags, void *systemState, int stateFlags)
{
	int handle = ++last_handle;
	printf("CoreDll: SetPowerRequirement(device=%s, state=D%d) -> handle %d\n", device, state, handle);
	fflush(stdout);
	return handle;
}

int ReleasePowerRequirement(intptr_t handle)
{
	printf("CoreDll: ReleasePowerRequirement(handle %d)\n", (int) handle);
	fflush(stdout);
	return 0;
}
