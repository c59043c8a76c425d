# Azure virtual machine: an Ubuntu 22.04 Linux VM in its own resource group and virtual network,
# with a generated SSH key, a static public IP, a security group that opens SSH on {ssh_port} to
# {allowed_ssh_cidr} only, and cloud-init hardening as its custom data. AzureProvider fills the
# placeholders in braces.

terraform {
  required_providers {
    azurerm = { source = "hashicorp/azurerm" }
    tls     = { source = "hashicorp/tls" }
    local   = { source = "hashicorp/local" }
  }
}

provider "azurerm" {
  features {}
}

resource "tls_private_key" "ssh" {
  algorithm = "RSA"
  rsa_bits  = 4096
}

resource "local_sensitive_file" "ssh_key" {
  content         = tls_private_key.ssh.private_key_pem
  filename        = "${path.module}/{resource_name}-key.pem"
  file_permission = "0400"
}

resource "azurerm_resource_group" "main" {
  name     = "{resource_name}-rg"
  location = "{region}"
}

resource "azurerm_virtual_network" "main" {
  name                = "{resource_name}-vnet"
  address_space       = ["10.0.0.0/16"]
  location            = azurerm_resource_group.main.location
  resource_group_name = azurerm_resource_group.main.name
}

resource "azurerm_subnet" "main" {
  name                 = "{resource_name}-subnet"
  resource_group_name  = azurerm_resource_group.main.name
  virtual_network_name = azurerm_virtual_network.main.name
  address_prefixes     = ["10.0.1.0/24"]
}

resource "azurerm_public_ip" "main" {
  name                = "{resource_name}-ip"
  location            = azurerm_resource_group.main.location
  resource_group_name = azurerm_resource_group.main.name
  allocation_method   = "Static"
  sku                 = "Standard"
}

resource "azurerm_network_security_group" "main" {
  name                = "{resource_name}-nsg"
  location            = azurerm_resource_group.main.location
  resource_group_name = azurerm_resource_group.main.name

  security_rule {
    name                       = "SSH"
    priority                   = 1001
    direction                  = "Inbound"
    access                     = "Allow"
    protocol                   = "Tcp"
    source_port_range          = "*"
    destination_port_range     = "{ssh_port}"
    source_address_prefix      = "{allowed_ssh_cidr}"
    destination_address_prefix = "*"
  }
}

resource "azurerm_network_interface" "main" {
  name                = "{resource_name}-nic"
  location            = azurerm_resource_group.main.location
  resource_group_name = azurerm_resource_group.main.name

  ip_configuration {
    name                          = "internal"
    subnet_id                     = azurerm_subnet.main.id
    private_ip_address_allocation = "Dynamic"
    public_ip_address_id          = azurerm_public_ip.main.id
  }
}

resource "azurerm_network_interface_security_group_association" "main" {
  network_interface_id      = azurerm_network_interface.main.id
  network_security_group_id = azurerm_network_security_group.main.id
}

resource "azurerm_linux_virtual_machine" "main" {
  name                  = "{resource_name}"
  resource_group_name   = azurerm_resource_group.main.name
  location              = azurerm_resource_group.main.location
  size                  = "{instance_type}"
  admin_username        = "azureuser"
  network_interface_ids = [azurerm_network_interface.main.id]

  admin_ssh_key {
    username   = "azureuser"
    public_key = tls_private_key.ssh.public_key_openssh
  }

  custom_data = base64encode(<<EOT
{cloud_init_config}
EOT
  )

  os_disk {
    caching              = "ReadWrite"
    storage_account_type = "Standard_LRS"
  }

  source_image_reference {
    publisher = "Canonical"
    offer     = "0001-com-ubuntu-server-jammy"
    sku       = "22_04-lts-gen2"
    version   = "latest"
  }

  tags = {
    security_hardened = "{security_hardened}"
  }
}

output "resource_id" {
  value = azurerm_linux_virtual_machine.main.id
}

output "public_ip" {
  value = azurerm_public_ip.main.ip_address
}

output "admin_username" {
  value = "azureuser"
}

output "ssh_key_file" {
  value = abspath(local_sensitive_file.ssh_key.filename)
}

output "ssh_connection" {
  value = "ssh -i ${abspath(local_sensitive_file.ssh_key.filename)} -p {ssh_port} azureuser@${azurerm_public_ip.main.ip_address}"
}

output "security_hardening" {
  value = "{security_summary}"
}
