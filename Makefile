export LD_LIBRARY_PATH := $(CURDIR)/stubs
export HEAPDBG_TARGETS ?= $(CURDIR)/stubs/targets.txt

.PHONY: stubs test example

stubs: stubs/libHeapDbgHelper.dll.so stubs/libkernel32.dll.so

stubs/lib%.dll.so: stubs/%.c
	gcc -shared -fPIC -o $@ $<

test: stubs
	dotnet test tests

example: stubs
	dotnet run example/Example.cs
