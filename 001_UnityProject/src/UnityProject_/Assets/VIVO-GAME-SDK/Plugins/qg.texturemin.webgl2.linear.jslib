// Blank placeholder of vivo's qg.texturemin.webgl2.linear.jslib (texture-min WebGL plug-in); SettingQGTextureMinJSLib enables the one for the platform.
