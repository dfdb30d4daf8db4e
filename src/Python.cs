/*
 * Holds Python source for the Unreal editor as C# string constants: a shared prelude, a closing
 * runner, and main() bodies that list /Game/ skeletons and skeletal meshes, import a file, or
 * import an FBX animation with optional IK retargeting. A script works only when built as prelude,
 * then one body, then runner, because the bodies use the prelude's helpers and P, and the runner
 * calls main(). Each script reports by printing one JSON object prefixed with TSRESULT:, whose
 * 'ok' flag and 'code' value ('exists', 'skeleton', 'import' or 'python') describe the outcome. An
 * existing asset is replaced only when its recorded source file has the same base name as the new
 * file, ignoring case.
 */
using System;
using Newtonsoft.Json;

namespace SelviNex
{
    /// <summary>Scripts Python envoyés à l'éditeur Unreal.</summary>
    internal static class Python
    {
        /// <summary>
        /// Prelude shared by every script. It expects the '{P}' marker to be replaced by base64
        /// text of UTF-8 JSON, which becomes the dict P that the bodies read. setp returns False
        /// instead of raising, so a property the engine rejects is skipped and the script goes on.
        /// by_class first queries the registry with a TopLevelAssetPath under /Script/Engine and
        /// retries with the bare class name if that call raises; both include subclasses. obj_path
        /// joins package and asset, so /Game/Hero/SK_Hero and SK_Hero give
        /// /Game/Hero/SK_Hero.SK_Hero. exists turns any registry error into False, and save falls
        /// back to saving the outer package.
        /// </summary>
        public const string Debut = @"import unreal, json, base64, os
P = json.loads(base64.b64decode('{P}').decode('utf-8'))
def out(r):
    print('TSRESULT:' + json.dumps(r))
def setp(o, k, v):
    try:
        o.set_editor_property(k, v)
        return True
    except Exception:
        return False
reg = unreal.AssetRegistryHelpers.get_asset_registry()
def by_class(name):
    try:
        return list(reg.get_assets_by_class(unreal.TopLevelAssetPath('/Script/Engine', name), True))
    except Exception:
        return list(reg.get_assets_by_class(name, True))
def obj_path(a):
    return str(a.package_name) + '.' + str(a.asset_name)
def exists(pkg):
    try:
        return len(reg.get_assets_by_package_name(pkg)) > 0
    except Exception:
        return False
def save(o):
    try:
        unreal.EditorAssetLibrary.save_loaded_asset(o, False)
    except Exception:
        unreal.EditorLoadingAndSavingUtils.save_packages([o.get_outermost()], True)
def ours(p):
    return not (p.startswith('/Engine/') or p.startswith('/Script/') or p.startswith('/Temp/'))
";
        /// <summary>
        /// Runner appended after a body that defines main(). It prints one TSRESULT: line holding
        /// either the dict main() returns or, if main() raises, a dict with ok False, code 'python'
        /// and the first 1500 characters of the exception text. Errors raised while the prelude
        /// itself runs, such as a P that cannot be decoded, happen outside this try, so no TSRESULT
        /// line is printed for them.
        /// </summary>
        public const string Fin = @"
try:
    out(main())
except Exception as e:
    out({'ok': False, 'code': 'python', 'error': str(e)[:1500]})
";

        /// <summary>Liste les squelettes et maillages du contenu /Game/.</summary>
        public const string Lister = @"def main():
    r = {'ok': True, 'version': unreal.SystemLibrary.get_engine_version(), 'skeletons': [], 'meshes': []}
    for a in by_class('Skeleton'):
        if str(a.package_name).startswith('/Game/'):
            r['skeletons'].append(obj_path(a))
    for a in by_class('SkeletalMesh'):
        if not str(a.package_name).startswith('/Game/'):
            continue
        sk = ''
        try:
            sk = str(a.get_tag_value('Skeleton') or '')
        except Exception:
            sk = ''
        parts = sk.split(chr(39))
        if len(parts) > 1:
            sk = parts[1]
        r['meshes'].append([obj_path(a), sk])
    r['skeletons'] = sorted(r['skeletons'])[:800]
    r['meshes'] = sorted(r['meshes'])[:800]
    return r
";

        /// <summary>Import générique d'un fichier dans le projet.</summary>
        public const string ImporterFichier = @"def main():
    r = {'ok': False, 'paths': []}
    src = P['file']
    dest = P['folder']
    name = P['asset']
    pkg = dest + '/' + name
    if exists(pkg):
        old = unreal.load_asset(pkg + '.' + name)
        same = False
        try:
            files = old.get_editor_property('asset_import_data').extract_filenames()
            same = any(os.path.basename(f).lower() == os.path.basename(src).lower() for f in files)
        except Exception:
            same = False
        if not same:
            r['code'] = 'exists'
            return r
    t = unreal.AssetImportTask()
    setp(t, 'filename', src)
    setp(t, 'destination_path', dest)
    setp(t, 'destination_name', name)
    setp(t, 'replace_existing', True)
    setp(t, 'automated', True)
    setp(t, 'save', True)
    unreal.AssetToolsHelpers.get_asset_tools().import_asset_tasks([t])
    paths = []
    try:
        paths = [str(p) for p in t.get_editor_property('imported_object_paths')]
    except Exception:
        paths = []
    if not paths and exists(pkg):
        paths = [pkg + '.' + name]
    if not paths:
        r['code'] = 'import'
        return r
    r['ok'] = True
    r['paths'] = paths
    return r
";

        /// <summary>Import FBX : séquence d'animation, avec option de rétargeter sur un autre maillage.</summary>
        public const string Importer = @"def retarget(anims):
    res = {'retargeted': [], 'rtError': ''}
    try:
        src = unreal.load_asset(P['source'])
        tgt = unreal.load_asset(P['target'])
        if src is None or tgt is None:
            res['rtError'] = 'mesh'
            return res
        folder = P['rtFolder']
        tools = unreal.AssetToolsHelpers.get_asset_tools()
        def rig_for(mesh):
            name = 'IK_' + mesh.get_name()
            path = folder + '/' + name
            if exists(path):
                return unreal.load_asset(path + '.' + name)
            rig = tools.create_asset(name, folder, unreal.IKRigDefinition, unreal.IKRigDefinitionFactory())
            c = unreal.IKRigController.get_controller(rig)
            c.set_skeletal_mesh(mesh)
            c.apply_auto_generated_retarget_definition()
            try:
                c.apply_auto_fbik()
            except Exception:
                pass
            save(rig)
            return rig
        rs = rig_for(src)
        rt = rig_for(tgt)
        name = 'RTG_' + src.get_name() + '_' + tgt.get_name()
        path = folder + '/' + name
        if exists(path):
            rtg = unreal.load_asset(path + '.' + name)
        else:
            rtg = tools.create_asset(name, folder, unreal.IKRetargeter, unreal.IKRetargetFactory())
            c = unreal.IKRetargeterController.get_controller(rtg)
            c.set_ik_rig(unreal.RetargetSourceOrTarget.SOURCE, rs)
            c.set_ik_rig(unreal.RetargetSourceOrTarget.TARGET, rt)
            try:
                c.auto_map_chains(unreal.AutoMapChainType.FUZZY, True)
            except Exception:
                pass
            save(rtg)
        items = [unreal.AssetRegistryHelpers.create_asset_data(a) for a in anims]
        suffix = '_' + tgt.get_name()
        try:
            done = unreal.IKRetargetBatchOperation.duplicate_and_retarget(items, src, tgt, rtg, '', '', '', suffix, True)
        except TypeError:
            done = unreal.IKRetargetBatchOperation.duplicate_and_retarget(items, src, tgt, rtg, '', '', '', suffix)
        for d in done:
            o = d.get_asset()
            if o is None:
                continue
            if P.get('root') and isinstance(o, unreal.AnimSequence):
                setp(o, 'enable_root_motion', True)
            save(o)
            res['retargeted'].append(o.get_path_name())
    except Exception as e:
        res['rtError'] = str(e)[:800]
    return res

def main():
    r = {'ok': False, 'paths': []}
    src = P['file']
    dest = P['folder']
    name = P['asset']
    pkg = dest + '/' + name
    if exists(pkg):
        old = unreal.load_asset(pkg + '.' + name)
        same = False
        if old is not None and isinstance(old, unreal.AnimSequence):
            try:
                files = old.get_editor_property('asset_import_data').extract_filenames()
                same = any(os.path.basename(f).lower() == os.path.basename(src).lower() for f in files)
            except Exception:
                same = False
        if not same:
            r['code'] = 'exists'
            return r
    skel = unreal.load_asset(P['skeleton'])
    if skel is None:
        r['code'] = 'skeleton'
        return r
    ui = unreal.FbxImportUI()
    setp(ui, 'import_mesh', False)
    setp(ui, 'import_animations', True)
    setp(ui, 'import_as_skeletal', True)
    setp(ui, 'import_materials', False)
    setp(ui, 'import_textures', False)
    setp(ui, 'create_physics_asset', False)
    setp(ui, 'automated_import_should_detect_type', False)
    setp(ui, 'mesh_type_to_import', unreal.FBXImportType.FBXIT_ANIMATION)
    setp(ui, 'skeleton', skel)
    ad = ui.get_editor_property('anim_sequence_import_data')
    setp(ad, 'animation_length', unreal.FBXAnimationLengthImportType.FBXALIT_EXPORTED_TIME)
    setp(ad, 'import_meshes_in_bone_hierarchy', True)
    setp(ad, 'use_default_sample_rate', True)
    setp(ad, 'import_custom_attribute', False)
    setp(ad, 'import_bone_tracks', True)
    setp(ad, 'delete_existing_morph_target_curves', False)
    setp(ad, 'do_not_import_curve_with_zero', False)
    setp(ad, 'preserve_local_transform', False)
    setp(ad, 'import_uniform_scale', 1.0)
    setp(ad, 'convert_scene', True)
    t = unreal.AssetImportTask()
    setp(t, 'filename', src)
    setp(t, 'destination_path', dest)
    setp(t, 'destination_name', name)
    setp(t, 'replace_existing', True)
    setp(t, 'automated', True)
    setp(t, 'save', True)
    setp(t, 'options', ui)
    # Unreal 5 récent : l'importation FBX peut passer par Interchange, qui ignore ces réglages. On le coupe le temps
    # de l'importation, puis on remet la valeur d'avant
    cv = 'Interchange.FeatureFlags.Import.FBX'
    inter = False
    try:
        inter = unreal.SystemLibrary.get_console_variable_bool_value(cv)
    except Exception:
        inter = False
    if inter:
        unreal.SystemLibrary.execute_console_command(None, cv + ' 0')
    try:
        unreal.AssetToolsHelpers.get_asset_tools().import_asset_tasks([t])
    finally:
        if inter:
            unreal.SystemLibrary.execute_console_command(None, cv + ' 1')
    anims = []
    paths = []
    try:
        paths = [str(p) for p in t.get_editor_property('imported_object_paths')]
    except Exception:
        paths = []
    if not paths:
        paths = [pkg + '.' + name]
    for p in paths:
        o = unreal.load_asset(p)
        if o is not None and isinstance(o, unreal.AnimSequence):
            anims.append(o)
    if not anims:
        r['code'] = 'import'
        return r
    for a in anims:
        if P.get('root'):
            setp(a, 'enable_root_motion', True)
            save(a)
        r['paths'].append(a.get_path_name())
    if P.get('target'):
        r.update(retarget(anims))
    r['ok'] = True
    return r
";
    }
}
