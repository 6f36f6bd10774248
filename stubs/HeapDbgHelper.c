/* Stand-in for the native HeapDbgHelper library and its targets' heap agents:
   each call reads the targets from the file that HEAPDBG_TARGETS names. */
#include <stdio.h>
#include <stdlib.h>

#define MAX 4096
#define FIND_AGENT if (!load(id)) return 211877890 /* HEAPDBGHELPER_AGENT_NOT_FOUND */

typedef void (*Progress)(void *, unsigned, unsigned);
typedef struct { unsigned nClassId, nMaxHeap, nCurHeapUsed; } ModHeapStats;

static unsigned ids[MAX], nIds, sizes[MAX], owners[MAX], nBlocks, classes[MAX], maxHeaps[MAX], nModules;
static char heaps[MAX], version[256], text[MAX * 40];

/* Reads the targets, and target id's records; 0 when it has none. */
static int load(unsigned id)
{
	FILE *f = fopen(getenv("HEAPDBG_TARGETS"), "r");
	char line[512], kind;
	unsigned a, b, in = 0, found = 0;
	nIds = nBlocks = nModules = 0;
	while (f && fgets(line, sizeof line, f)) {
		if (sscanf(line, " %c %u %u", &kind, &a, &b) < 2) continue;
		if (kind == 't') {
			ids[nIds++] = a;
			if ((in = a == id)) found = sscanf(line, " t %*u %255s", version);
		} else if (in && kind == 'm') {
			classes[nModules] = a;
			maxHeaps[nModules++] = b;
		} else if (in) {
			heaps[nBlocks] = kind;
			sizes[nBlocks] = a;
			owners[nBlocks++] = b;
		}
	}
	if (f) fclose(f);
	return found;
}

static int save(const char *path)
{
	FILE *f = fopen(path, "w");
	if (!f) return 1;
	fputs(text, f);
	return fclose(f) != 0;
}

static void walk(unsigned id, char *buf, Progress progress)
{
	unsigned i, address = 0;
	for (*buf = 0, i = 0; i < nBlocks; address += sizes[i++]) {
		buf += sprintf(buf, "%08x %c %u %u\n", address, heaps[i], sizes[i], owners[i]);
		if (progress) progress(NULL, id, (i + 1) * 100 / nBlocks);
	}
}

/* Over the blocks of heap h, or of all heaps when h is 0. */
static int stats(char h, unsigned *total, unsigned *max, unsigned *free)
{
	unsigned i;
	*total = *max = *free = 0;
	for (i = 0; i < nBlocks; i++)
		if (!h || heaps[i] == h) {
			*total += sizes[i];
			if (!owners[i]) *free += sizes[i], *max = sizes[i] > *max ? sizes[i] : *max;
		}
	return 0;
}

static unsigned used(unsigned classId)
{
	unsigned i, sum = 0;
	for (i = 0; i < nBlocks; i++) if (owners[i] == classId) sum += sizes[i];
	return sum;
}

/* Writes the first n buckets into text; returns how many there are. */
static unsigned buckets(unsigned n)
{
	unsigned counts[32] = { 0 }, i, k, found = 0;
	char *end = text;
	for (i = 0; i < nBlocks; i++) if (owners[i] && sizes[i]) counts[31 - __builtin_clz(sizes[i])]++;
	for (*text = 0, k = 0; k < 32; k++)
		if (counts[k] && found++ < n) end += sprintf(end, "%u:%u\n", 1u << k, counts[k]);
	return found;
}

int ListTargets(unsigned **targetIds, unsigned *count)
{
	load(0);
	*targetIds = ids;
	*count = nIds;
	return 0;
}

int GetAgentVersion(unsigned id, char *buf, unsigned *count)
{
	FIND_AGENT;
	*count = snprintf(buf, *count, "%s", version);
	return 0;
}

int WalkHeap(unsigned id, const char *path, Progress progress)
{
	FIND_AGENT;
	walk(id, text, progress);
	return save(path);
}

int HeapWalkBuff(unsigned id, char *buf, Progress progress)
{
	FIND_AGENT;
	walk(id, buf, progress);
	return 0;
}

int GetHeapStatistics(unsigned id, unsigned *total, unsigned *max, unsigned *free)
{
	FIND_AGENT;
	return stats(0, total, max, free);
}

int GetSplitHeapStatistics(unsigned id, unsigned *totalSH, unsigned *maxSH, unsigned *freeSH,
		unsigned *totalBH, unsigned *maxBH, unsigned *freeBH)
{
	FIND_AGENT;
	return stats('s', totalSH, maxSH, freeSH) + stats('b', totalBH, maxBH, freeBH);
}

int GetPageHeapStatistics(unsigned id, unsigned *contiguousFree, unsigned *totalFree)
{
	unsigned total;
	FIND_AGENT;
	return stats('p', &total, contiguousFree, totalFree);
}

int GetModuleStatistics(unsigned id, unsigned classId, unsigned *maxHeap, unsigned *curHeapUsed)
{
	unsigned i;
	FIND_AGENT;
	for (i = 0; i < nModules && classes[i] != classId; i++);
	if (i == nModules) return 211877893; /* HEAPDBGHELPER_MODULE_NOT_RUNNING */
	*maxHeap = maxHeaps[i];
	*curHeapUsed = used(classId);
	return 0;
}

int GetRunningModulesStatisticsBuff(unsigned id, ModHeapStats *entries, unsigned *count)
{
	unsigned i;
	FIND_AGENT;
	for (i = 0; i < nModules && i < *count; i++)
		entries[i] = (ModHeapStats){ classes[i], maxHeaps[i], used(classes[i]) };
	*count = nModules;
	return 0;
}

int GetRunningModulesStatistics(unsigned id, const char *path)
{
	unsigned i;
	char *end = text;
	FIND_AGENT;
	for (i = 0; i < nModules; i++) end += sprintf(end, "%u %u %u\n", classes[i], maxHeaps[i], used(classes[i]));
	*end = 0;
	return save(path);
}

int GetTotalBuckets(unsigned id, int *count)
{
	FIND_AGENT;
	*count = buckets(0);
	return 0;
}

int GetBucketInfo(unsigned id, int nBuckets, char *info, int *size)
{
	FIND_AGENT;
	buckets(nBuckets);
	*size = snprintf(info, *size, "%s", text);
	return 0;
}
