/*
 * Registers the script commands, all in module "scripts", over the script, folder and version
 * stores, the Lua host and the script object catalog. Commands that act on one stored script go
 * through RegisterOnScript, which resolves the script with FindAsync and fails with "Script not
 * found" when the lookup yields nothing; script.save reuses FindAsync for updates. For callers
 * that AiVisibility counts as agents, listing and lookup keep only the scripts listed for agents,
 * so a hidden script behaves as if it did not exist. Replies are anonymous objects, and Summary
 * gives the shape shared by list and save.
 */
using TelreLia.Api.Endpoints;
using TelreLia.Core.Ai;
using TelreLia.Core.Commands;
using TelreLia.Core.Modules;
using TelreLia.Scripting;

namespace TelreLia.Api.Modules;

/// <summary>Registers the commands that read and edit stored scripts.</summary>
public static class ScriptingCommands
{
    /// <summary>
    /// Registers <c>script.list</c>, <c>script.get</c>, <c>script.save</c>, <c>script.delete</c>,
    /// <c>script.validate</c>, <c>script.folders</c>, <c>script.versions</c> and
    /// <c>script.objects</c>. Assistants see only the scripts listed for them.
    /// </summary>
    public static void Register(
        ICommandRegistry registry,
        ScriptStore scripts,
        ScriptFolderStore folders,
        LuaScriptHost host,
        ScriptVersionStore versions,
        IScriptObjectCatalog objects)
    {
        // scriptId takes precedence over slug: when scriptId is non-blank the slug is ignored, and
        // when both are blank the result is null without a store call.
        async Task<ScriptDefinition?> FindAsync(ShowContext ctx, Dictionary<string, object> args)
        {
            var id = args.GetString("scriptId");
            var slug = args.GetString("slug");
            var script = !string.IsNullOrWhiteSpace(id) ? await scripts.GetAsync(id)
                : !string.IsNullOrWhiteSpace(slug) ? await scripts.GetBySlugAsync(slug)
                : null;
            // An agent caller gets null for an unlisted script, the same answer as for a missing
            // one, so the reply does not reveal that the script exists.
            return script is not null && AiVisibility.IsAgent(ctx) && !AiVisibility.ScriptListedForAgent(script) ? null : script;
        }

        // A command on one script named by scriptId or slug; fails when the caller cannot find it.
        void RegisterOnScript(string id, string summary, Func<ScriptDefinition, Task<CommandResult>> run)
            => registry.Register(new Command
            {
                Id = id,
                Summary = summary,
                Module = "scripts",
                Args =
                [
                    new CommandArgDef { Key = "scriptId", Label = "Script", OptionsSource = "scripts" },
                    new CommandArgDef { Key = "slug", Label = "Script slug" },
                ],
                Handler = async (ctx, args, _) =>
                {
                    // Neither key is marked Required; a call with both empty reaches FindAsync,
                    // gets null and fails as not found.
                    var script = await FindAsync(ctx, args);
                    return script is null ? CommandResult.Fail("Script not found") : await run(script);
                },
            });

        // The list shape, without the code; folderId comes from the folder store by script id, not
        // from the script itself.
        object Summary(ScriptDefinition s) => new
        {
            id = s.Id,
            name = s.Name,
            slug = ScriptStore.SlugOf(s),
            enabled = s.Enabled,
            aiEnabled = s.AiEnabled,
            folderId = folders.GetFolderOf(s.Id),
        };

        registry.Register(new Command
        {
            Id = "script.list",
            Summary = "List the stored scripts",
            Module = "scripts",
            Handler = async (ctx, _, _) =>
            {
                var all = await scripts.GetAllAsync();
                var visible = AiVisibility.IsAgent(ctx) ? all.Where(AiVisibility.ScriptListedForAgent) : all;
                // Names are sorted with ordinal comparison that ignores case, so "alpha" and
                // "Alpha" sort together whatever the current culture.
                return CommandResult.Ok(visible.OrderBy(s => s.Name, StringComparer.OrdinalIgnoreCase).Select(Summary).ToList());
            },
        });

        // Unlike Summary, this reply includes the Lua code and the public function declarations
        // the host reads from that code.
        RegisterOnScript("script.get", "Get a stored script with its code (by scriptId or slug)",
            script => Task.FromResult(CommandResult.Ok(new
            {
                id = script.Id,
                name = script.Name,
                slug = ScriptStore.SlugOf(script),
                code = script.Code,
                enabled = script.Enabled,
                aiEnabled = script.AiEnabled,
                folderId = folders.GetFolderOf(script.Id),
                functions = LuaScriptHost.GetPublicFunctionDeclarations(script.Code),
            })));

        registry.Register(new Command
        {
            Id = "script.save",
            Summary = "Create a script, or update the one with scriptId",
            Module = "scripts",
            Args =
            [
                new CommandArgDef { Key = "scriptId", Label = "Script (empty for a new one)", OptionsSource = "scripts" },
                new CommandArgDef { Key = "name", Label = "Name" },
                new CommandArgDef { Key = "code", Label = "Lua code", Type = "textarea" },
                new CommandArgDef { Key = "enabled", Type = "toggle" },
                new CommandArgDef { Key = "aiEnabled", Type = "toggle" },
            ],
            Handler = async (ctx, args, _) =>
            {
                var id = args.GetString("scriptId");
                ScriptDefinition script;
                // A blank scriptId means create. Any other value must resolve through FindAsync,
                // which looks the script up by that id, so slug plays no part here; an agent
                // cannot update a script hidden from it.
                if (string.IsNullOrWhiteSpace(id))
                {
                    script = new ScriptDefinition();
                }
                else
                {
                    var existing = await FindAsync(ctx, args);
                    if (existing is null) return CommandResult.Fail($"Script '{id}' not found");
                    script = existing;
                }

                // Only keys present in args overwrite fields, so an update that sends just code
                // keeps the stored name and flags; the bool reads pass the current value as their
                // fallback.
                if (args.ContainsKey("name")) script.Name = args.GetString("name");
                if (args.ContainsKey("code")) script.Code = args.GetString("code");
                if (args.ContainsKey("enabled")) script.Enabled = args.GetBool("enabled", script.Enabled);
                if (args.ContainsKey("aiEnabled")) script.AiEnabled = args.GetBool("aiEnabled", script.AiEnabled);
                // The name check runs after merging, so a new script without a name fails before
                // anything is saved, while an update that omits name keeps the stored one.
                if (string.IsNullOrWhiteSpace(script.Name)) return CommandResult.Fail("name is required");
                await scripts.SaveAsync(script);
                return CommandResult.Ok(Summary(script));
            },
        });

        // Deletion uses the resolved script's id, and the reply echoes that id even when the
        // caller named the script by slug.
        RegisterOnScript("script.delete", "Delete a stored script", async script =>
        {
            await scripts.DeleteAsync(script.Id);
            return CommandResult.Ok(new { id = script.Id });
        });

        registry.Register(new Command
        {
            Id = "script.validate",
            Summary = "Check Lua code for syntax errors without running it",
            Module = "scripts",
            Args = [new CommandArgDef { Key = "code", Label = "Lua code", Type = "textarea", Required = true }],
            Handler = (_, args, _) =>
            {
                // The command result is Ok either way; a syntax error shows up as valid false with
                // the error text, and valid is true when Validate returns null.
                var error = host.Validate(args.GetString("code"));
                return Task.FromResult(CommandResult.Ok(new { valid = error is null, error }));
            },
        });

        registry.Register(new Command
        {
            Id = "script.folders",
            Summary = "List the script folders and which scripts are in them",
            Module = "scripts",
            Handler = (_, _, _) => Task.FromResult(CommandResult.Ok(new
            {
                folders = folders.ListFolders(),
                assignments = folders.GetAssignments(),
            })),
        });

        // Versions are listed under the resolved script's id, so lookup by slug works here too.
        RegisterOnScript("script.versions", "List the saved versions of a script",
            async script => CommandResult.Ok(await versions.ListAsync(script.Id)));

        registry.Register(new Command
        {
            Id = "script.objects",
            Summary = "List the objects scripts reach as show.<slug>",
            Module = "scripts",
            Handler = async (_, _, ct) => CommandResult.Ok(await objects.GetObjectsAsync(ct)),
        });
    }
}
