OUT := out
STUBS := $(OUT)/libsetupapi.so $(OUT)/libSetupApi.so $(OUT)/libkernel32.so

.PHONY: all run test clean

all: $(OUT)/MDACheck $(STUBS)

$(OUT)/MDACheck.exe: src/Program.cs src/Properties/Resources.Designer.cs src/MDACheck.csproj src/mtlanguage.ini
	dotnet build src -c Release -o $(OUT)

$(OUT)/MDACheck: $(OUT)/MDACheck.exe
	mkbundle --simple $< -o $@ --machine-config /etc/mono/4.5/machine.config --config /etc/mono/config

$(OUT)/lib%.so: stubs/%.c
	@mkdir -p $(OUT)
	gcc -shared -fPIC -O2 -o $@ $<

$(OUT)/libSetupApi.so: $(OUT)/libsetupapi.so
	ln -sf libsetupapi.so $@

# The sample machine of stubs/: a network device, then the firmware device whose last update
# attempt ended with status 7.
run: all
	cd $(OUT) && SETUPAPI_DEVICES=$(CURDIR)/stubs/devices.txt MONO_REGISTRY_PATH=$(CURDIR)/stubs/registry ./MDACheck

test: all
	xvfb-run -a bash tests/run.sh

clean:
	rm -rf $(OUT) src/bin src/obj
