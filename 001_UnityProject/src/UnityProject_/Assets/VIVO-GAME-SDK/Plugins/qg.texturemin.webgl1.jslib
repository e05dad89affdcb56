// Blank placeholder of vivo's qg.texturemin.webgl1.jslib (texture-min WebGL plug-in); SettingQGTextureMinJSLib enables the one for the platform.
