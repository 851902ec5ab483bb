<%@ Application Language="C#" Inherits="ExternalDriveHandler.Global" %>
